#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    // Branding theme sent in the sync response: colors, text, logo URLs and support contacts,
    // along with a hash string.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    internal class Theme : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The colors property</summary>
        public Theme_colors? Colors { get; set; }
        /// <summary>The displayName property</summary>
        public string? DisplayName { get; set; }
        /// <summary>The fontFamily property</summary>
        public string? FontFamily { get; set; }
        /// <summary>The hash property</summary>
        public string? Hash { get; set; }
        /// <summary>The legalText property</summary>
        public string? LegalText { get; set; }
        /// <summary>The logoDarkUrl property</summary>
        public string? LogoDarkUrl { get; set; }
        /// <summary>The logoLightUrl property</summary>
        public string? LogoLightUrl { get; set; }
        /// <summary>The supportEmail property</summary>
        public string? SupportEmail { get; set; }
        /// <summary>The supportUrl property</summary>
        public string? SupportUrl { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="Theme"/> and sets the default values.
        /// </summary>
        public Theme()
        {
            // Unknown theme fields are kept here and written back.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="Theme"/></returns>
        public static global::ZalvaRa.Core.Api.Models.Theme CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            // Always a plain Theme; the node is checked only for null.
            return new global::ZalvaRa.Core.Api.Models.Theme();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            return new Dictionary<string, Action<IParseNode>>
            {
                { "colors", n => { Colors = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.Theme_colors>(global::ZalvaRa.Core.Api.Models.Theme_colors.CreateFromDiscriminatorValue); } },
                { "displayName", n => { DisplayName = n.GetStringValue(); } },
                { "fontFamily", n => { FontFamily = n.GetStringValue(); } },
                { "hash", n => { Hash = n.GetStringValue(); } },
                { "legalText", n => { LegalText = n.GetStringValue(); } },
                { "logoDarkUrl", n => { LogoDarkUrl = n.GetStringValue(); } },
                { "logoLightUrl", n => { LogoLightUrl = n.GetStringValue(); } },
                { "supportEmail", n => { SupportEmail = n.GetStringValue(); } },
                { "supportUrl", n => { SupportUrl = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // A null Colors object is passed to the writer as null.
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.Theme_colors>("colors", Colors);
            writer.WriteStringValue("displayName", DisplayName);
            writer.WriteStringValue("fontFamily", FontFamily);
            writer.WriteStringValue("hash", Hash);
            writer.WriteStringValue("legalText", LegalText);
            writer.WriteStringValue("logoDarkUrl", LogoDarkUrl);
            writer.WriteStringValue("logoLightUrl", LogoLightUrl);
            writer.WriteStringValue("supportEmail", SupportEmail);
            writer.WriteStringValue("supportUrl", SupportUrl);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
