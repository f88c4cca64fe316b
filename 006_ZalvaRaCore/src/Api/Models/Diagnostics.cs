#pragma warning disable CS0618

using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using ZalvaRa.Core.Api.Models;
using System;
namespace ZalvaRa.Core.Api.Models {
    /// <summary>
    /// A diagnostics upload made of a collection time, the effective config, logs and a state
    /// snapshot.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class Diagnostics : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
#nullable enable
        /// <summary>RFC3339 timestamp of when the diagnostics blob was collected by the agent.</summary>
        public DateTimeOffset? CollectedAt { get; set; }
#nullable restore
#nullable enable
        /// <summary>
        /// Effective agent configuration at the time of collection.
        /// </summary>
        public Diagnostics_effectiveConfig? EffectiveConfig { get; set; }
#nullable restore
#nullable enable
        /// <summary>
        /// Recent agent log content.
        /// </summary>
        public string? Logs { get; set; }
#nullable restore
        /// <summary>
        /// Snapshot of agent state at collection time.
        /// </summary>
        public Diagnostics_state State { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="Diagnostics"/> and sets the default values.
        /// </summary>
        public Diagnostics()
        {
            // Keeps extra diagnostic fields so that they are written out again.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="Diagnostics"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static Diagnostics CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // The node is only checked for null, and a plain Diagnostics is always returned.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new Diagnostics();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // State and EffectiveConfig are built through their own factory methods, so each
            // nested object keeps its own extra data.
            return new Dictionary<string, Action<IParseNode>>
            {
                {"collectedAt", n => { CollectedAt = n.GetDateTimeOffsetValue(); } },
                {"effectiveConfig", n => { EffectiveConfig = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.Diagnostics_effectiveConfig>(global::ZalvaRa.Core.Api.Models.Diagnostics_effectiveConfig.CreateFromDiscriminatorValue); } },
                {"logs", n => { Logs = n.GetStringValue(); } },
                {"state", n => { State = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.Diagnostics_state>(global::ZalvaRa.Core.Api.Models.Diagnostics_state.CreateFromDiscriminatorValue); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteDateTimeOffsetValue("collectedAt", CollectedAt);
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.Diagnostics_effectiveConfig>("effectiveConfig", EffectiveConfig);
            // Logs go out as a single JSON string, so their size is limited only by what the
            // writer and the service accept.
            writer.WriteStringValue("logs", Logs);
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.Diagnostics_state>("state", State);
            // Extra data is written after state, which is the last known field.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
