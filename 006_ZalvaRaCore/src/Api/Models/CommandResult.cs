using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    /// <summary>
    /// Result of a command: a status enum, a message and a free-form data object. Unknown top-level
    /// keys are kept.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class CommandResult : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }

        /// <summary>The data property</summary>
        public CommandResult_data? Data { get; set; }

        /// <summary>The message property</summary>
        public string? Message { get; set; }

        /// <summary>The status property</summary>
        public CommandResult_status? Status { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="CommandResult"/> and sets the default values.
        /// </summary>
        public CommandResult() {
            // Starts with an empty map so that Serialize never passes null extra data.
            AdditionalData = new Dictionary<string, object>();
        }

        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        public static CommandResult CreateFromDiscriminatorValue(IParseNode parseNode) {
            ArgumentNullException.ThrowIfNull(parseNode);
            return new CommandResult();
        }

        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Data is parsed into its own holder type, which keeps every key it receives as
            // additional data.
            return new Dictionary<string, Action<IParseNode>> {
                { "data", n => { Data = n.GetObjectValue<CommandResult_data>(CommandResult_data.CreateFromDiscriminatorValue); } },
                { "message", n => { Message = n.GetStringValue(); } },
                { "status", n => { Status = n.GetEnumValue<CommandResult_status>(); } },
            };
        }

        /// <summary>
        /// Serializes information the current object
        /// </summary>
        public virtual void Serialize(ISerializationWriter writer) {
            // A null writer throws here. After the check, fields go out in the order data,
            // message, status, then extras.
            ArgumentNullException.ThrowIfNull(writer);
            writer.WriteObjectValue<CommandResult_data>("data", Data);
            writer.WriteStringValue("message", Message);
            writer.WriteEnumValue<CommandResult_status>("status", Status);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
