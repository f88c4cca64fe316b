#pragma warning disable CS0618

using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace ZalvaRa.Core.Api.Models {
    /// <summary>
    /// Holds the primary and fallback listen ports of an interface, each nullable and with no range
    /// check here.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DesiredState_interfaces_listenPorts : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Fallback listen port.</summary>
        public int? Fallback { get; set; }
        /// <summary>Primary listen port.</summary>
        public int? Primary { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="DesiredState_interfaces_listenPorts"/> and sets the default values.
        /// </summary>
        public DesiredState_interfaces_listenPorts()
        {
            // An empty dictionary keeps any unknown port keys, so a server-side addition passes
            // through a round trip.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="DesiredState_interfaces_listenPorts"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static DesiredState_interfaces_listenPorts CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // Always returns the base type, so nothing about the node changes what is built.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new DesiredState_interfaces_listenPorts();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // Only these two keys map to properties; any others go to AdditionalData.
            return new Dictionary<string, Action<IParseNode>>
            {
                {"fallback", n => { Fallback = n.GetIntValue(); } },
                {"primary", n => { Primary = n.GetIntValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // GetIntValue and WriteIntValue carry a whole int, so a port value outside 0 to 65535
            // is read and written without complaint.
            writer.WriteIntValue("fallback", Fallback);
            writer.WriteIntValue("primary", Primary);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
