using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    /// <summary>
    /// One install setting: a boolean value plus a flag named forced.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ClientPolicyInstallOption : IParsable {
        /// <summary>The forced property</summary>
        public bool? Forced { get; set; }

        /// <summary>The value property</summary>
        public bool? Value { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="ClientPolicyInstallOption"/> and sets the default values.
        /// </summary>
        public ClientPolicyInstallOption() {
            // A fresh instance has Forced set to false, while Value starts null. An instance built
            // without input therefore serializes forced as false.
            Forced = false;
        }

        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        public static ClientPolicyInstallOption CreateFromDiscriminatorValue(IParseNode parseNode) {
            ArgumentNullException.ThrowIfNull(parseNode);
            return new ClientPolicyInstallOption();
        }

        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Parsing the forced key overwrites the constructor default, and that can include
            // null.
            return new Dictionary<string, Action<IParseNode>> {
                { "forced", n => { Forced = n.GetBoolValue(); } },
                { "value", n => { Value = n.GetBoolValue(); } },
            };
        }

        /// <summary>
        /// Serializes information the current object
        /// </summary>
        public virtual void Serialize(ISerializationWriter writer) {
            ArgumentNullException.ThrowIfNull(writer);
            // Forced is always written first, then value.
            writer.WriteBoolValue("forced", Forced);
            writer.WriteBoolValue("value", Value);
        }
    }
}
#pragma warning restore CS0618
