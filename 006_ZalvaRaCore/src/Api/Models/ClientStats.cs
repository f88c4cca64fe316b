using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    /// <summary>
    /// Stats snapshot holding the time it was sampled and a list of per-tunnel entries. Unknown
    /// keys are kept in AdditionalData.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ClientStats : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }

        /// <summary>The sampledAt property</summary>
        public DateTimeOffset? SampledAt { get; set; }

        /// <summary>The tunnels property</summary>
        public List<ClientStats_tunnels>? Tunnels { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="ClientStats"/> and sets the default values.
        /// </summary>
        public ClientStats() {
            // The dictionary is created empty so WriteAdditionalData always receives a non-null
            // map.
            AdditionalData = new Dictionary<string, object>();
        }

        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        public static ClientStats CreateFromDiscriminatorValue(IParseNode parseNode) {
            ArgumentNullException.ThrowIfNull(parseNode);
            return new ClientStats();
        }

        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "sampledAt", n => { SampledAt = n.GetDateTimeOffsetValue(); } },
                { "tunnels", n => { Tunnels = n.GetCollectionOfObjectValues<ClientStats_tunnels>(ClientStats_tunnels.CreateFromDiscriminatorValue)?.AsList(); } },
            };
        }

        /// <summary>
        /// Serializes information the current object
        /// </summary>
        public virtual void Serialize(ISerializationWriter writer) {
            ArgumentNullException.ThrowIfNull(writer);
            // SampledAt is a DateTimeOffset, so its offset goes out along with the value.
            writer.WriteDateTimeOffsetValue("sampledAt", SampledAt);
            writer.WriteCollectionOfObjectValues<ClientStats_tunnels>("tunnels", Tunnels);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
