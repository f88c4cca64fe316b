/*
 * Holds the per-action tunnel permissions of a client policy, one ClientPolicyPermission enum
 * value for each of nine actions such as add, connect, edit and import. ClientPolicy creates it
 * through CreateFromDiscriminatorValue while parsing its tunnels key. The parse node then calls
 * the matching lambda from GetFieldDeserializers for each key present, and Serialize writes the
 * nine keys back in the same fixed order. It holds no additional data, so keys other than these
 * nine are not kept.
 */
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ClientPolicy_tunnels : IParsable {
        /// <summary>The add property</summary>
        public ClientPolicyPermission? Add { get; set; }

        /// <summary>The connect property</summary>
        public ClientPolicyPermission? Connect { get; set; }

        /// <summary>The delete property</summary>
        public ClientPolicyPermission? Delete { get; set; }

        /// <summary>The diagnostics property</summary>
        public ClientPolicyPermission? Diagnostics { get; set; }

        /// <summary>The disconnect property</summary>
        public ClientPolicyPermission? Disconnect { get; set; }

        /// <summary>The edit property</summary>
        public ClientPolicyPermission? Edit { get; set; }

        /// <summary>The import property</summary>
        public ClientPolicyPermission? Import { get; set; }

        /// <summary>The profileUpdate property</summary>
        public ClientPolicyPermission? ProfileUpdate { get; set; }

        /// <summary>The viewDetails property</summary>
        public ClientPolicyPermission? ViewDetails { get; set; }

        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        public static ClientPolicy_tunnels CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Nothing in the node is inspected beyond the null check, so every call yields an
            // empty instance whose permissions all stay null until the deserializers run.
            ArgumentNullException.ThrowIfNull(parseNode);
            return new ClientPolicy_tunnels();
        }

        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Each key is the exact JSON name and maps to one property. A key absent from the
            // input leaves its permission null, which is distinct from any enum value. The
            // dictionary is rebuilt on every call, and its lambdas assign to this instance.
            return new Dictionary<string, Action<IParseNode>> {
                { "add", n => { Add = n.GetEnumValue<ClientPolicyPermission>(); } },
                { "connect", n => { Connect = n.GetEnumValue<ClientPolicyPermission>(); } },
                { "delete", n => { Delete = n.GetEnumValue<ClientPolicyPermission>(); } },
                { "diagnostics", n => { Diagnostics = n.GetEnumValue<ClientPolicyPermission>(); } },
                { "disconnect", n => { Disconnect = n.GetEnumValue<ClientPolicyPermission>(); } },
                { "edit", n => { Edit = n.GetEnumValue<ClientPolicyPermission>(); } },
                { "import", n => { Import = n.GetEnumValue<ClientPolicyPermission>(); } },
                { "profileUpdate", n => { ProfileUpdate = n.GetEnumValue<ClientPolicyPermission>(); } },
                { "viewDetails", n => { ViewDetails = n.GetEnumValue<ClientPolicyPermission>(); } },
            };
        }

        /// <summary>
        /// Serializes information the current object
        /// </summary>
        public virtual void Serialize(ISerializationWriter writer) {
            // Renaming a key here must be matched in GetFieldDeserializers, because both sides use
            // the same literal key to round-trip each permission.
            ArgumentNullException.ThrowIfNull(writer);
            writer.WriteEnumValue<ClientPolicyPermission>("add", Add);
            writer.WriteEnumValue<ClientPolicyPermission>("connect", Connect);
            writer.WriteEnumValue<ClientPolicyPermission>("delete", Delete);
            writer.WriteEnumValue<ClientPolicyPermission>("diagnostics", Diagnostics);
            writer.WriteEnumValue<ClientPolicyPermission>("disconnect", Disconnect);
            writer.WriteEnumValue<ClientPolicyPermission>("edit", Edit);
            writer.WriteEnumValue<ClientPolicyPermission>("import", Import);
            writer.WriteEnumValue<ClientPolicyPermission>("profileUpdate", ProfileUpdate);
            writer.WriteEnumValue<ClientPolicyPermission>("viewDetails", ViewDetails);
        }
    }
}
#pragma warning restore CS0618
