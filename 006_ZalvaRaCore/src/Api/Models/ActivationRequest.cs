using System;
using System.Collections.Generic;
using Microsoft.Kiota.Abstractions.Serialization;
namespace ZalvaRa.Core.Api.Models
{
    /// <summary>
    /// Activation key exchanged for a registration token and gateway list.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    internal class ActivationRequest : IAdditionalDataHolder, IParsable
#pragma warning restore CS1591
    {
        /// <summary>
        /// The single-use activation key from the operator.
        /// </summary>
        public string? ActivationKey { get; set; }
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// Information about the requesting device.
        /// </summary>
        public DeviceInfo? Device { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Models.ActivationRequest"/> and sets the default values.
        /// </summary>
#pragma warning disable CS1591
        public ActivationRequest()
#pragma warning restore CS1591
        {
            // Never null after construction, so Serialize can pass it on without a check.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::ZalvaRa.Core.Api.Models.ActivationRequest"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::ZalvaRa.Core.Api.Models.ActivationRequest CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // The node is only null-checked and not read; there is no subtype to choose, so every
            // value builds the base class.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ZalvaRa.Core.Api.Models.ActivationRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // Keys are the JSON member names and must match those written in Serialize. Members
            // without a key here go to AdditionalData.
            return new Dictionary<string, Action<IParseNode>>
            {
                {"activationKey", n => { ActivationKey = n.GetStringValue(); } },
                {"device", n => { Device = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.DeviceInfo>(global::ZalvaRa.Core.Api.Models.DeviceInfo.CreateFromDiscriminatorValue); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            // Null members are handed to the writer along with the rest; whether they are omitted
            // is up to the writer.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("activationKey", ActivationKey);
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.DeviceInfo>("device", Device);
            // Written last, so unknown members read earlier go back out after the known ones.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
