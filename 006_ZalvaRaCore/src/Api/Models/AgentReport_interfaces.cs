namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// The AgentReport_interfaces for the remote agent API.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class AgentReport_interfaces : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The name property</summary>
        public string? Name { get; set; }
        /// <summary>The peers property</summary>
        public List<AgentReport_interfaces_peers>? Peers { get; set; }
        /// <summary>The up property</summary>
        public bool? Up { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="AgentReport_interfaces"/> and sets the default values.
        /// </summary>
        public AgentReport_interfaces() {
            // Never null, so Serialize can pass it to WriteAdditionalData without a check.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="AgentReport_interfaces"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static AgentReport_interfaces CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Throws on a null node; always returns a new AgentReport_interfaces.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new AgentReport_interfaces();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // peers nests a list of AgentReport_interfaces_peers, each parsed through its own
            // field map. Up is a nullable bool, so a missing up field leaves it null rather than
            // false.
            return new Dictionary<string, Action<IParseNode>> {
                { "name", n => { Name = n.GetStringValue(); } },
                { "peers", n => { Peers = n.GetCollectionOfObjectValues<AgentReport_interfaces_peers>(AgentReport_interfaces_peers.CreateFromDiscriminatorValue)?.AsList(); } },
                { "up", n => { Up = n.GetBoolValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("name", Name);
            // Peers are written as nested objects inside this interface entry, each by its own
            // Serialize.
            writer.WriteCollectionOfObjectValues<AgentReport_interfaces_peers>("peers", Peers);
            writer.WriteBoolValue("up", Up);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
