namespace ZalvaRa.Core.Api.Models {
    #pragma warning disable CS0618
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// The AgentReport for the remote agent API.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class AgentReport : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The agentVersion property</summary>
        public string? AgentVersion { get; set; }
        /// <summary>The appliedStateEtag property</summary>
        public string? AppliedStateEtag { get; set; }
        /// <summary>The errors property</summary>
        public List<string>? Errors { get; set; }
        /// <summary>The interfaces property</summary>
        public List<AgentReport_interfaces>? Interfaces { get; set; }
        /// <summary>The linuxGroups property</summary>
        public List<AgentReport_linuxGroups>? LinuxGroups { get; set; }
        /// <summary>The reportedAt property</summary>
        public DateTimeOffset? ReportedAt { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="AgentReport"/> and sets the default values.
        /// </summary>
        public AgentReport() {
            // Never null, so unknown report fields survive a parse and are written back by
            // Serialize.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="AgentReport"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static AgentReport CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Throws on a null node; no subtype is ever chosen, so this always returns
            // AgentReport.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new AgentReport();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // errors is a list of plain strings read as primitives. interfaces and linuxGroups are
            // object lists whose elements come from their own CreateFromDiscriminatorValue. Each
            // of the three stays null, not empty, when absent.
            return new Dictionary<string, Action<IParseNode>> {
                { "agentVersion", n => { AgentVersion = n.GetStringValue(); } },
                { "appliedStateEtag", n => { AppliedStateEtag = n.GetStringValue(); } },
                { "errors", n => { Errors = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
                { "interfaces", n => { Interfaces = n.GetCollectionOfObjectValues<AgentReport_interfaces>(AgentReport_interfaces.CreateFromDiscriminatorValue)?.AsList(); } },
                { "linuxGroups", n => { LinuxGroups = n.GetCollectionOfObjectValues<AgentReport_linuxGroups>(AgentReport_linuxGroups.CreateFromDiscriminatorValue)?.AsList(); } },
                { "reportedAt", n => { ReportedAt = n.GetDateTimeOffsetValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("agentVersion", AgentVersion);
            writer.WriteStringValue("appliedStateEtag", AppliedStateEtag);
            // Errors goes through the primitive writer, so each entry is a bare JSON string, not
            // an object.
            writer.WriteCollectionOfPrimitiveValues<string>("errors", Errors);
            // Each interface entry is written as a nested object, and its peers are nested one
            // level deeper.
            writer.WriteCollectionOfObjectValues<AgentReport_interfaces>("interfaces", Interfaces);
            writer.WriteCollectionOfObjectValues<AgentReport_linuxGroups>("linuxGroups", LinuxGroups);
            writer.WriteDateTimeOffsetValue("reportedAt", ReportedAt);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
