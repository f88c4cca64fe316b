using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    /// <summary>
    /// Free-form payload with no typed fields, so everything it carries lives in AdditionalData.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class CommandResult_data : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="CommandResult_data"/> and sets the default values.
        /// </summary>
        public CommandResult_data() {
            AdditionalData = new Dictionary<string, object>();
        }

        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        public static CommandResult_data CreateFromDiscriminatorValue(IParseNode parseNode) {
            ArgumentNullException.ThrowIfNull(parseNode);
            return new CommandResult_data();
        }

        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // The table is empty on purpose. Every incoming key therefore ends up in
            // AdditionalData.
            return new Dictionary<string, Action<IParseNode>> {
            };
        }

        /// <summary>
        /// Serializes information the current object
        /// </summary>
        public virtual void Serialize(ISerializationWriter writer) {
            ArgumentNullException.ThrowIfNull(writer);
            // Writing out the extra data is the only output, so an empty map produces an object
            // with no keys.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
