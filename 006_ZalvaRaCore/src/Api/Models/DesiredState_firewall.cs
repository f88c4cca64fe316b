#pragma warning disable CS0618

using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace ZalvaRa.Core.Api.Models {
    /// <summary>
    /// Declares no typed properties, so every firewall field that arrives ends up in AdditionalData
    /// and is written back from there unchanged.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DesiredState_firewall : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="DesiredState_firewall"/> and sets the default values.
        /// </summary>
        public DesiredState_firewall()
        {
            // Starts as an empty dictionary rather than null, so Serialize can hand it to the
            // writer even when nothing was parsed.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="DesiredState_firewall"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static DesiredState_firewall CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // The node is not read, because this type has no subtypes to pick between; the check
            // only rejects a null argument.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new DesiredState_firewall();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // An empty map means no key is bound to a property, so the parser places every key in
            // AdditionalData.
            return new Dictionary<string, Action<IParseNode>>();
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // This is the only output, so a firewall object survives a read and write only through
            // AdditionalData.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
