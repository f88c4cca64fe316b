using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    /// <summary>
    /// Per-tunnel stats entry: id, role, connection flag, last handshake time and byte counters.
    /// Unknown keys are kept.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ClientStats_tunnels : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }

        /// <summary>The connected property</summary>
        public bool? Connected { get; set; }

        /// <summary>The endpointRole property</summary>
        public ClientStats_tunnels_endpointRole? EndpointRole { get; set; }

        /// <summary>The id property</summary>
        public Guid? Id { get; set; }

        /// <summary>The latestHandshake property</summary>
        public DateTimeOffset? LatestHandshake { get; set; }

        /// <summary>The rxBytes property</summary>
        public long? RxBytes { get; set; }

        /// <summary>The txBytes property</summary>
        public long? TxBytes { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="ClientStats_tunnels"/> and sets the default values.
        /// </summary>
        public ClientStats_tunnels() {
            AdditionalData = new Dictionary<string, object>();
        }

        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        public static ClientStats_tunnels CreateFromDiscriminatorValue(IParseNode parseNode) {
            ArgumentNullException.ThrowIfNull(parseNode);
            return new ClientStats_tunnels();
        }

        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // The id is parsed as a Guid and the role as an enum. Missing keys leave the matching
            // fields null.
            return new Dictionary<string, Action<IParseNode>> {
                { "connected", n => { Connected = n.GetBoolValue(); } },
                { "endpointRole", n => { EndpointRole = n.GetEnumValue<ClientStats_tunnels_endpointRole>(); } },
                { "id", n => { Id = n.GetGuidValue(); } },
                { "latestHandshake", n => { LatestHandshake = n.GetDateTimeOffsetValue(); } },
                { "rxBytes", n => { RxBytes = n.GetLongValue(); } },
                { "txBytes", n => { TxBytes = n.GetLongValue(); } },
            };
        }

        /// <summary>
        /// Serializes information the current object
        /// </summary>
        public virtual void Serialize(ISerializationWriter writer) {
            ArgumentNullException.ThrowIfNull(writer);
            writer.WriteBoolValue("connected", Connected);
            writer.WriteEnumValue<ClientStats_tunnels_endpointRole>("endpointRole", EndpointRole);
            writer.WriteGuidValue("id", Id);
            writer.WriteDateTimeOffsetValue("latestHandshake", LatestHandshake);
            // Rx is written before tx, and the extra data is written after the typed fields.
            writer.WriteLongValue("rxBytes", RxBytes);
            writer.WriteLongValue("txBytes", TxBytes);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
