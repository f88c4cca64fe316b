#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    // A signing key as sent in the sync response, together with an optional endorsement of that
    // key.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    internal class SigningKey : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The endorsement property</summary>
        public SigningKeyEndorsement? Endorsement { get; set; }
        /// <summary>The keyId property</summary>
        public string? KeyId { get; set; }
        /// <summary>The notAfter property</summary>
        public DateTimeOffset? NotAfter { get; set; }
        /// <summary>The publicKey property</summary>
        public string? PublicKey { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="SigningKey"/> and sets the default values.
        /// </summary>
        public SigningKey()
        {
            // Unknown fields are kept here, so a re-serialized key still carries them.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="SigningKey"/></returns>
        public static global::ZalvaRa.Core.Api.Models.SigningKey CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // Always returns a bare SigningKey; the node is used only for the null check.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ZalvaRa.Core.Api.Models.SigningKey();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // PublicKey and KeyId stay strings with no decoding here; any format handling belongs
            // to whoever consumes the key.
            return new Dictionary<string, Action<IParseNode>>
            {
                { "endorsement", n => { Endorsement = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.SigningKeyEndorsement>(global::ZalvaRa.Core.Api.Models.SigningKeyEndorsement.CreateFromDiscriminatorValue); } },
                { "keyId", n => { KeyId = n.GetStringValue(); } },
                { "notAfter", n => { NotAfter = n.GetDateTimeOffsetValue(); } },
                { "publicKey", n => { PublicKey = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // Field order in the output follows these calls and not the order of the properties.
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.SigningKeyEndorsement>("endorsement", Endorsement);
            writer.WriteStringValue("keyId", KeyId);
            writer.WriteDateTimeOffsetValue("notAfter", NotAfter);
            writer.WriteStringValue("publicKey", PublicKey);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
