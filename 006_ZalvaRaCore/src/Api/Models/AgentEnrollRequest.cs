namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// The AgentEnrollRequest for the remote agent API.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class AgentEnrollRequest : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The agentVersion property</summary>
        public string? AgentVersion { get; set; }
        /// <summary>The arch property</summary>
        public AgentEnrollRequest_arch? Arch { get; set; }
        /// <summary>The csr property</summary>
        public string? Csr { get; set; }
        /// <summary>The enrollmentKey property</summary>
        public string? EnrollmentKey { get; set; }
        /// <summary>The hostname property</summary>
        public string? Hostname { get; set; }
        /// <summary>The platform property</summary>
        public string? Platform { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="AgentEnrollRequest"/> and sets the default values.
        /// </summary>
        public AgentEnrollRequest() {
            // AdditionalData starts as an empty dictionary rather than null. Serialize can then
            // always hand it to WriteAdditionalData, and JSON properties missing from
            // GetFieldDeserializers have somewhere to go.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="AgentEnrollRequest"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static AgentEnrollRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            // A null parse node throws ArgumentNullException. No discriminator is read, so every
            // payload yields a plain AgentEnrollRequest.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new AgentEnrollRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Each key is a JSON property name and must match the name Serialize writes, or that
            // field is lost on a round trip. The lambdas capture this instance, so a map only
            // fills the object it came from. A new map is built on every call.
            return new Dictionary<string, Action<IParseNode>> {
                { "agentVersion", n => { AgentVersion = n.GetStringValue(); } },
                { "arch", n => { Arch = n.GetEnumValue<AgentEnrollRequest_arch>(); } },
                { "csr", n => { Csr = n.GetStringValue(); } },
                { "enrollmentKey", n => { EnrollmentKey = n.GetStringValue(); } },
                { "hostname", n => { Hostname = n.GetStringValue(); } },
                { "platform", n => { Platform = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("agentVersion", AgentVersion);
            // Arch goes through the enum writer, so its wire form comes from the
            // AgentEnrollRequest_arch values, unlike the free-text Platform.
            writer.WriteEnumValue<AgentEnrollRequest_arch>("arch", Arch);
            writer.WriteStringValue("csr", Csr);
            writer.WriteStringValue("enrollmentKey", EnrollmentKey);
            writer.WriteStringValue("hostname", Hostname);
            writer.WriteStringValue("platform", Platform);
            // Extra properties are written after the named ones. A key here that repeats a named
            // property appears twice in the output.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
