using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    /// <summary>
    /// Desired network state: firewall settings, a list of interfaces and a report interval in
    /// seconds. Unknown keys are kept.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DesiredState : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }

        /// <summary>The firewall property</summary>
        public DesiredState_firewall? Firewall { get; set; }

        /// <summary>The interfaces property</summary>
        public List<DesiredState_interfaces>? Interfaces { get; set; }

        /// <summary>The reportIntervalSeconds property</summary>
        public int? ReportIntervalSeconds { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="DesiredState"/> and sets the default values.
        /// </summary>
        public DesiredState() {
            // Starts with an empty map rather than null, because Serialize writes it
            // unconditionally.
            AdditionalData = new Dictionary<string, object>();
        }

        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        public static DesiredState CreateFromDiscriminatorValue(IParseNode parseNode) {
            ArgumentNullException.ThrowIfNull(parseNode);
            return new DesiredState();
        }

        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // The interfaces list is built element by element through the DesiredState_interfaces
            // factory. The interval is read as an int, and a missing key leaves it null.
            return new Dictionary<string, Action<IParseNode>> {
                { "firewall", n => { Firewall = n.GetObjectValue<DesiredState_firewall>(DesiredState_firewall.CreateFromDiscriminatorValue); } },
                { "interfaces", n => { Interfaces = n.GetCollectionOfObjectValues<DesiredState_interfaces>(DesiredState_interfaces.CreateFromDiscriminatorValue)?.AsList(); } },
                { "reportIntervalSeconds", n => { ReportIntervalSeconds = n.GetIntValue(); } },
            };
        }

        /// <summary>
        /// Serializes information the current object
        /// </summary>
        public virtual void Serialize(ISerializationWriter writer) {
            ArgumentNullException.ThrowIfNull(writer);
            writer.WriteObjectValue<DesiredState_firewall>("firewall", Firewall);
            writer.WriteCollectionOfObjectValues<DesiredState_interfaces>("interfaces", Interfaces);
            // The interval is a count of seconds, written as an int and not as a duration string.
            writer.WriteIntValue("reportIntervalSeconds", ReportIntervalSeconds);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
