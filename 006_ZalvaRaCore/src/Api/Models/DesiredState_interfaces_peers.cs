#pragma warning disable CS0618

using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    /// <summary>
    /// One peer of an interface, with its keys, allowed IP ranges, keepalive and a stable Guid id.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DesiredState_interfaces_peers : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>AllowedIPs.</summary>
        public List<string> AllowedIps { get; set; }
        /// <summary>Peer stable identifier.</summary>
        public Guid? Id { get; set; }
        /// <summary>Persistent keepalive interval in seconds.</summary>
        public int? PersistentKeepalive { get; set; }
        /// <summary>Preshared key.</summary>
        public string PresharedKey { get; set; }
        /// <summary>Public key.</summary>
        public string PublicKey { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="DesiredState_interfaces_peers"/> and sets the default values.
        /// </summary>
        public DesiredState_interfaces_peers()
        {
            // Extra peer fields are kept here so that writing the peer again does not drop them.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="DesiredState_interfaces_peers"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static DesiredState_interfaces_peers CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // The parse node is only checked for null; its content is read later through
            // GetFieldDeserializers.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new DesiredState_interfaces_peers();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // The Guid id and the strings are taken as given; no key or address format is checked
            // here.
            return new Dictionary<string, Action<IParseNode>>
            {
                {"allowedIps", n => { AllowedIps = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
                {"id", n => { Id = n.GetGuidValue(); } },
                {"persistentKeepalive", n => { PersistentKeepalive = n.GetIntValue(); } },
                {"presharedKey", n => { PresharedKey = n.GetStringValue(); } },
                {"publicKey", n => { PublicKey = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteCollectionOfPrimitiveValues<string>("allowedIps", AllowedIps);
            // WriteGuidValue writes the Guid in its text form under "id".
            writer.WriteGuidValue("id", Id);
            writer.WriteIntValue("persistentKeepalive", PersistentKeepalive);
            writer.WriteStringValue("presharedKey", PresharedKey);
            writer.WriteStringValue("publicKey", PublicKey);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
