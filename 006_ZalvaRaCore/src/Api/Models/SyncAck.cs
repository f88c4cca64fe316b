#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    // Acknowledgement the client sends after a sync, with one entry per tunnel.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    internal class SyncAck : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The tunnels property</summary>
        public List<SyncAck_tunnels>? Tunnels { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="SyncAck"/> and sets the default values.
        /// </summary>
        public SyncAck()
        {
            // Unknown fields are kept across a round trip.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="SyncAck"/></returns>
        public static global::ZalvaRa.Core.Api.Models.SyncAck CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            // Always a plain SyncAck; the node is used only for the null check.
            return new global::ZalvaRa.Core.Api.Models.SyncAck();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            return new Dictionary<string, Action<IParseNode>>
            {
                { "tunnels", n => { Tunnels = n.GetCollectionOfObjectValues<global::ZalvaRa.Core.Api.Models.SyncAck_tunnels>(global::ZalvaRa.Core.Api.Models.SyncAck_tunnels.CreateFromDiscriminatorValue)?.AsList(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // A null Tunnels list is passed straight to the writer; an empty list and a null one
            // are different values.
            writer.WriteCollectionOfObjectValues<global::ZalvaRa.Core.Api.Models.SyncAck_tunnels>("tunnels", Tunnels);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
