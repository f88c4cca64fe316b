/*
 * Models a client policy as a Kiota parsable object. The parse node first gets an empty instance
 * from CreateFromDiscriminatorValue, then runs the matching entry of GetFieldDeserializers for
 * each key it finds, and Serialize writes the same four keys back. Installation and Tunnels are
 * nested models built by their own factories, LockedTunnels is a plain string list, and Version is
 * kept as an untyped node so any JSON shape passes through. Unlike its sibling models it has no
 * AdditionalData, so keys other than these four are not stored.
 */
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ClientPolicy : IParsable {
        /// <summary>The installation property</summary>
        public ClientPolicy_installation? Installation { get; set; }

        /// <summary>The lockedTunnels property</summary>
        public List<string>? LockedTunnels { get; set; }

        /// <summary>The tunnels property</summary>
        public ClientPolicy_tunnels? Tunnels { get; set; }

        /// <summary>The version property</summary>
        public UntypedNode? Version { get; set; }

        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        public static ClientPolicy CreateFromDiscriminatorValue(IParseNode parseNode) {
            // The node's content is never read here, so the returned object is always empty and is
            // filled afterwards by the deserializers.
            ArgumentNullException.ThrowIfNull(parseNode);
            return new ClientPolicy();
        }

        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // A fresh dictionary is built on each call and its lambdas assign into this instance,
            // so a key missing from the input leaves its property null.
            return new Dictionary<string, Action<IParseNode>> {
                { "installation", n => { Installation = n.GetObjectValue<ClientPolicy_installation>(ClientPolicy_installation.CreateFromDiscriminatorValue); } },
                { "lockedTunnels", n => { LockedTunnels = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
                { "tunnels", n => { Tunnels = n.GetObjectValue<ClientPolicy_tunnels>(ClientPolicy_tunnels.CreateFromDiscriminatorValue); } },
                { "version", n => { Version = n.GetObjectValue<UntypedNode>(UntypedNode.CreateFromDiscriminatorValue); } },
            };
        }

        /// <summary>
        /// Serializes information the current object
        /// </summary>
        public virtual void Serialize(ISerializationWriter writer) {
            ArgumentNullException.ThrowIfNull(writer);
            writer.WriteObjectValue<ClientPolicy_installation>("installation", Installation);
            writer.WriteCollectionOfPrimitiveValues<string>("lockedTunnels", LockedTunnels);
            writer.WriteObjectValue<ClientPolicy_tunnels>("tunnels", Tunnels);
            writer.WriteObjectValue<UntypedNode>("version", Version);
        }
    }
}
#pragma warning restore CS0618
