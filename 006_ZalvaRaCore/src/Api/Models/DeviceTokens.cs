#pragma warning disable CS0618

using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace ZalvaRa.Core.Api.Models {
    /// <summary>
    /// The token set handed to a device, with the access and refresh tokens, their expiry times and
    /// the token type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DeviceTokens : IAdditionalDataHolder, IParsable 
    {
        /// <summary>The access token.</summary>
        public string AccessToken { get; set; }
#nullable enable
        /// <summary>Access token expiration time.</summary>
        public DateTimeOffset? AccessTokenExpiresAt { get; set; }
#nullable restore
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Refresh token.</summary>
        public string RefreshToken { get; set; }
#nullable enable
        /// <summary>Refresh token expiration time.</summary>
        public DateTimeOffset? RefreshTokenExpiresAt { get; set; }
#nullable restore
        /// <summary>Token type (e.g. Bearer)</summary>
        public string TokenType { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="DeviceTokens"/> and sets the default values.
        /// </summary>
        public DeviceTokens()
        {
            // AdditionalData starts empty, so token fields the map below does not name are kept
            // and written back.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="DeviceTokens"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static DeviceTokens CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // The node is used only for the null check; the fields are filled in afterwards from
            // the deserializer map.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new DeviceTokens();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // The expiry times are nullable, so a missing expiry reads as null and not as a past
            // date.
            return new Dictionary<string, Action<IParseNode>>
            {
                {"accessToken", n => { AccessToken = n.GetStringValue(); } },
                {"accessTokenExpiresAt", n => { AccessTokenExpiresAt = n.GetDateTimeOffsetValue(); } },
                {"refreshToken", n => { RefreshToken = n.GetStringValue(); } },
                {"refreshTokenExpiresAt", n => { RefreshTokenExpiresAt = n.GetDateTimeOffsetValue(); } },
                {"tokenType", n => { TokenType = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("accessToken", AccessToken);
            writer.WriteDateTimeOffsetValue("accessTokenExpiresAt", AccessTokenExpiresAt);
            writer.WriteStringValue("refreshToken", RefreshToken);
            writer.WriteDateTimeOffsetValue("refreshTokenExpiresAt", RefreshTokenExpiresAt);
            writer.WriteStringValue("tokenType", TokenType);
            // Unknown token fields come back out after the known ones.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
