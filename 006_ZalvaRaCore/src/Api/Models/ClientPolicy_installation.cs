/*
 * Holds the installation part of a client policy: three install options that share the
 * ClientPolicyInstallOption model, and a caChain setting read as an enum. ClientPolicy reaches it
 * through this factory, the parse node then fills the properties through GetFieldDeserializers,
 * and Serialize writes the same four keys in the same order. It keeps no additional data, so keys
 * it does not recognise are not stored.
 */
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ClientPolicy_installation : IParsable {
        /// <summary>The autostart property</summary>
        public ClientPolicyInstallOption? Autostart { get; set; }

        /// <summary>The caChain property</summary>
        public ClientPolicy_installation_caChain? CaChain { get; set; }

        /// <summary>The desktopShortcut property</summary>
        public ClientPolicyInstallOption? DesktopShortcut { get; set; }

        /// <summary>The keepTunnelsOnUninstall property</summary>
        public ClientPolicyInstallOption? KeepTunnelsOnUninstall { get; set; }

        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        public static ClientPolicy_installation CreateFromDiscriminatorValue(IParseNode parseNode) {
            ArgumentNullException.ThrowIfNull(parseNode);
            return new ClientPolicy_installation();
        }

        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Each install option is built by ClientPolicyInstallOption's factory, and that
            // constructor sets Forced to false. An option object with no forced key therefore
            // still reads as not forced, while its Value stays null. If an option key is absent
            // altogether, the property itself stays null.
            return new Dictionary<string, Action<IParseNode>> {
                { "autostart", n => { Autostart = n.GetObjectValue<ClientPolicyInstallOption>(ClientPolicyInstallOption.CreateFromDiscriminatorValue); } },
                { "caChain", n => { CaChain = n.GetEnumValue<ClientPolicy_installation_caChain>(); } },
                { "desktopShortcut", n => { DesktopShortcut = n.GetObjectValue<ClientPolicyInstallOption>(ClientPolicyInstallOption.CreateFromDiscriminatorValue); } },
                { "keepTunnelsOnUninstall", n => { KeepTunnelsOnUninstall = n.GetObjectValue<ClientPolicyInstallOption>(ClientPolicyInstallOption.CreateFromDiscriminatorValue); } },
            };
        }

        /// <summary>
        /// Serializes information the current object
        /// </summary>
        public virtual void Serialize(ISerializationWriter writer) {
            ArgumentNullException.ThrowIfNull(writer);
            writer.WriteObjectValue<ClientPolicyInstallOption>("autostart", Autostart);
            // caChain is written as an enum value, mirroring how it is read, and not as a nested
            // object like the three options around it.
            writer.WriteEnumValue<ClientPolicy_installation_caChain>("caChain", CaChain);
            writer.WriteObjectValue<ClientPolicyInstallOption>("desktopShortcut", DesktopShortcut);
            writer.WriteObjectValue<ClientPolicyInstallOption>("keepTunnelsOnUninstall", KeepTunnelsOnUninstall);
        }
    }
}
#pragma warning restore CS0618
