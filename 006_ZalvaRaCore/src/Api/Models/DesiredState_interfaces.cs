#pragma warning disable CS0618

using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using ZalvaRa.Core.Api.Models;
using System;
namespace ZalvaRa.Core.Api.Models {
    /// <summary>
    /// One interface entry in the desired state, holding its addresses, listen ports, MTU, name,
    /// peers and private key.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DesiredState_interfaces : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Interface IP addresses.</summary>
        public List<string> Addresses { get; set; }
        /// <summary>Listen ports.</summary>
        public DesiredState_interfaces_listenPorts ListenPorts { get; set; }
        /// <summary>MTU.</summary>
        public int? Mtu { get; set; }
        /// <summary>Interface name.</summary>
        public string Name { get; set; }
        /// <summary>Peers.</summary>
        public List<DesiredState_interfaces_peers> Peers { get; set; }
        /// <summary>Private key.</summary>
        public string PrivateKey { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="DesiredState_interfaces"/> and sets the default values.
        /// </summary>
        public DesiredState_interfaces()
        {
            // Keeps AdditionalData non-null, so keys the map below does not name have somewhere to
            // go and are written out again.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="DesiredState_interfaces"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static DesiredState_interfaces CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new DesiredState_interfaces();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // Keys are the JSON names in camelCase and must match the names used in Serialize, or
            // a value read in would be written back under another name.
            return new Dictionary<string, Action<IParseNode>>
            {
                {"addresses", n => { Addresses = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
                {"listenPorts", n => { ListenPorts = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.DesiredState_interfaces_listenPorts>(global::ZalvaRa.Core.Api.Models.DesiredState_interfaces_listenPorts.CreateFromDiscriminatorValue); } },
                {"mtu", n => { Mtu = n.GetIntValue(); } },
                {"name", n => { Name = n.GetStringValue(); } },
                {"peers", n => { Peers = n.GetCollectionOfObjectValues<global::ZalvaRa.Core.Api.Models.DesiredState_interfaces_peers>(global::ZalvaRa.Core.Api.Models.DesiredState_interfaces_peers.CreateFromDiscriminatorValue)?.AsList(); } },
                {"privateKey", n => { PrivateKey = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // The order of properties in the output follows the order of these calls, with extra
            // data always written last.
            writer.WriteCollectionOfPrimitiveValues<string>("addresses", Addresses);
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.DesiredState_interfaces_listenPorts>("listenPorts", ListenPorts);
            writer.WriteIntValue("mtu", Mtu);
            writer.WriteStringValue("name", Name);
            writer.WriteCollectionOfObjectValues<global::ZalvaRa.Core.Api.Models.DesiredState_interfaces_peers>("peers", Peers);
            writer.WriteStringValue("privateKey", PrivateKey);
            // Extra data comes after the known fields, so a key that repeats a known name would
            // show up twice in the output.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
