#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    // An endorsement of a signing key, carrying its own key id, expiry and signature string.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    internal class SigningKeyEndorsement : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The keyId property</summary>
        public string? KeyId { get; set; }
        /// <summary>The notAfter property</summary>
        public DateTimeOffset? NotAfter { get; set; }
        /// <summary>The signature property</summary>
        public string? Signature { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="SigningKeyEndorsement"/> and sets the default values.
        /// </summary>
        public SigningKeyEndorsement()
        {
            // Fields that are not declared are kept here and written back on serialize.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="SigningKeyEndorsement"/></returns>
        public static global::ZalvaRa.Core.Api.Models.SigningKeyEndorsement CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            // The node is checked only for null; no subtype is selected.
            return new global::ZalvaRa.Core.Api.Models.SigningKeyEndorsement();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // NotAfter is parsed as an offset date; a value that cannot be parsed as a date leaves
            // it null or fails, depending on the parse node.
            return new Dictionary<string, Action<IParseNode>>
            {
                { "keyId", n => { KeyId = n.GetStringValue(); } },
                { "notAfter", n => { NotAfter = n.GetDateTimeOffsetValue(); } },
                { "signature", n => { Signature = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("keyId", KeyId);
            writer.WriteDateTimeOffsetValue("notAfter", NotAfter);
            // The signature is written back exactly as it was stored, with no re-encoding.
            writer.WriteStringValue("signature", Signature);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
