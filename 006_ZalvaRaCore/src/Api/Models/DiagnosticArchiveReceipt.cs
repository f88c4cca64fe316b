#pragma warning disable CS0618

using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace ZalvaRa.Core.Api.Models {
    /// <summary>
    /// Has only a reference and no AdditionalData, so any other key in a receipt is dropped.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DiagnosticArchiveReceipt : IParsable 
    {
        /// <summary>Support-facing archive reference.</summary>
        public string Reference { get; set; }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="DiagnosticArchiveReceipt"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static DiagnosticArchiveReceipt CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // The node is only checked for null here.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new DiagnosticArchiveReceipt();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // "reference" is the only key kept; every other key is discarded.
            return new Dictionary<string, Action<IParseNode>>
            {
                {"reference", n => { Reference = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // This output holds the reference alone, or nothing when Reference is null.
            writer.WriteStringValue("reference", Reference);
        }
    }
}
#pragma warning restore CS0618
