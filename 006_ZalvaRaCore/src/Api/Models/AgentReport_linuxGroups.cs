using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    /// <summary>
    /// Wire model for one group entry in an agent report, holding a name and its member list. Keys
    /// not described here are kept in AdditionalData so they survive a read and write round trip.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class AgentReport_linuxGroups : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }

        /// <summary>The members property</summary>
        public List<string>? Members { get; set; }

        /// <summary>The name property</summary>
        public string? Name { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="AgentReport_linuxGroups"/> and sets the default values.
        /// </summary>
        public AgentReport_linuxGroups() {
            // Starts as an empty dictionary rather than null, because Serialize hands it straight
            // to WriteAdditionalData.
            AdditionalData = new Dictionary<string, object>();
        }

        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        public static AgentReport_linuxGroups CreateFromDiscriminatorValue(IParseNode parseNode) {
            ArgumentNullException.ThrowIfNull(parseNode);
            return new AgentReport_linuxGroups();
        }

        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // The keys must match the wire names exactly. An incoming key not listed here is not
            // mapped to a property.
            return new Dictionary<string, Action<IParseNode>> {
                { "members", n => { Members = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
                { "name", n => { Name = n.GetStringValue(); } },
            };
        }

        /// <summary>
        /// Serializes information the current object
        /// </summary>
        public virtual void Serialize(ISerializationWriter writer) {
            ArgumentNullException.ThrowIfNull(writer);
            // Members goes out as a list of strings. A null list is passed through unchanged.
            writer.WriteCollectionOfPrimitiveValues<string>("members", Members);
            writer.WriteStringValue("name", Name);
            // Extra data is written last, after the typed fields.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
