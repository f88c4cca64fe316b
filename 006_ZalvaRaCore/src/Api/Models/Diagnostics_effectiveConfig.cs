#pragma warning disable CS0618

using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace ZalvaRa.Core.Api.Models {
    /// <summary>
    /// Has no typed fields, so the effective config travels whole through AdditionalData.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class Diagnostics_effectiveConfig : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="Diagnostics_effectiveConfig"/> and sets the default values.
        /// </summary>
        public Diagnostics_effectiveConfig()
        {
            // This dictionary is the only store for config values, so it must not be null when
            // Serialize runs.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="Diagnostics_effectiveConfig"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static Diagnostics_effectiveConfig CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // The type has no subtypes, so the node is only checked for null.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new Diagnostics_effectiveConfig();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // The empty map sends every config key to AdditionalData.
            return new Dictionary<string, Action<IParseNode>>();
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // Writing AdditionalData is the whole output, so the config is sent back exactly as it
            // was read.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
