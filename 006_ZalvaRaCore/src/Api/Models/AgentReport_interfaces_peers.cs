namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// The AgentReport_interfaces_peers for the remote agent API.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class AgentReport_interfaces_peers : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The endpoint property</summary>
        public string? Endpoint { get; set; }
        /// <summary>The id property</summary>
        public Guid? Id { get; set; }
        /// <summary>The latestHandshake property</summary>
        public DateTimeOffset? LatestHandshake { get; set; }
        /// <summary>The rxBytes property</summary>
        public long? RxBytes { get; set; }
        /// <summary>The txBytes property</summary>
        public long? TxBytes { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="AgentReport_interfaces_peers"/> and sets the default values.
        /// </summary>
        public AgentReport_interfaces_peers() {
            // Never null, so unknown peer fields are kept and written back.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="AgentReport_interfaces_peers"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static AgentReport_interfaces_peers CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Throws on a null node; always returns a new AgentReport_interfaces_peers.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new AgentReport_interfaces_peers();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Id is parsed as a Guid and latestHandshake as a DateTimeOffset. Both stay null when
            // the field is absent, so absence is distinct from any real value.
            return new Dictionary<string, Action<IParseNode>> {
                { "endpoint", n => { Endpoint = n.GetStringValue(); } },
                { "id", n => { Id = n.GetGuidValue(); } },
                { "latestHandshake", n => { LatestHandshake = n.GetDateTimeOffsetValue(); } },
                { "rxBytes", n => { RxBytes = n.GetLongValue(); } },
                { "txBytes", n => { TxBytes = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("endpoint", Endpoint);
            writer.WriteGuidValue("id", Id);
            writer.WriteDateTimeOffsetValue("latestHandshake", LatestHandshake);
            // rxBytes and txBytes are 64-bit, so long-lived tunnels keep counts past 2 GiB.
            writer.WriteLongValue("rxBytes", RxBytes);
            writer.WriteLongValue("txBytes", TxBytes);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
