namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// The AgentEnrollResponse for the remote agent API.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class AgentEnrollResponse : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The CA chain PEM</summary>
        public string? CaChainPem { get; set; }
        /// <summary>The certificate PEM</summary>
        public string? CertificatePem { get; set; }
        /// <summary>The renewBefore property</summary>
        public DateTimeOffset? RenewBefore { get; set; }
        /// <summary>The serverId property</summary>
        public Guid? ServerId { get; set; }
        /// <summary>The signingKeys property</summary>
        public List<SigningKey>? SigningKeys { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="AgentEnrollResponse"/> and sets the default values.
        /// </summary>
        public AgentEnrollResponse() {
            // Starts empty and never null, so unknown response fields are kept and written back
            // out by Serialize.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="AgentEnrollResponse"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static AgentEnrollResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Throws on a null node. No discriminator is checked, so the result is always this
            // exact type.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new AgentEnrollResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Every property stays null when its field is absent. For signingKeys the
            // null-conditional keeps SigningKeys null instead of empty, so callers must tell a
            // missing list from an empty one. Each element is built through
            // SigningKey.CreateFromDiscriminatorValue.
            return new Dictionary<string, Action<IParseNode>> {
                { "caChainPem", n => { CaChainPem = n.GetStringValue(); } },
                { "certificatePem", n => { CertificatePem = n.GetStringValue(); } },
                { "renewBefore", n => { RenewBefore = n.GetDateTimeOffsetValue(); } },
                { "serverId", n => { ServerId = n.GetGuidValue(); } },
                { "signingKeys", n => { SigningKeys = n.GetCollectionOfObjectValues<SigningKey>(SigningKey.CreateFromDiscriminatorValue)?.AsList(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("caChainPem", CaChainPem);
            writer.WriteStringValue("certificatePem", CertificatePem);
            writer.WriteDateTimeOffsetValue("renewBefore", RenewBefore);
            writer.WriteGuidValue("serverId", ServerId);
            // Each SigningKey is written as a nested object inside the signingKeys array.
            writer.WriteCollectionOfObjectValues<SigningKey>("signingKeys", SigningKeys);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
