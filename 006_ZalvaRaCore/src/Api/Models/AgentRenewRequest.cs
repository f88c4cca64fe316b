namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// The AgentRenewRequest for the remote agent API.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class AgentRenewRequest : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The csr property</summary>
        public string? Csr { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="AgentRenewRequest"/> and sets the default values.
        /// </summary>
        public AgentRenewRequest() {
            // Never null, so Serialize can always pass it on without a check.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="AgentRenewRequest"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static AgentRenewRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Throws on a null node; otherwise always returns a fresh AgentRenewRequest.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new AgentRenewRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Only csr is mapped. Any other property in the body ends up in AdditionalData rather
            // than a named field.
            return new Dictionary<string, Action<IParseNode>> {
                { "csr", n => { Csr = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("csr", Csr);
            // Whatever AdditionalData holds is sent alongside csr. A request built from a parsed
            // one therefore carries that one's unknown fields too.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
