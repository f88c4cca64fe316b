#pragma warning disable CS0618

using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace ZalvaRa.Core.Api.Models {
    /// <summary>
    /// Describes the device to the service: arch, platform, versions, hostname and fingerprint.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DeviceInfo : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// CPU architecture.
        /// </summary>
        public DeviceInfo_arch? Arch { get; set; }
#nullable enable
        /// <summary>
        /// Semantic version of the client agent (e.g. "1.0.0").
        /// </summary>
        public string? ClientVersion { get; set; }
#nullable restore
#nullable enable
        /// <summary>
        /// Device fingerprint.
        /// </summary>
        public string? Fingerprint { get; set; }
#nullable restore
#nullable enable
        /// <summary>Device hostname.</summary>
        public string? Hostname { get; set; }
#nullable restore
#nullable enable
        /// <summary>
        /// OS version (e.g. Linux: PRETTY_NAME from /etc/os-release; macOS: "macOS 14.2";
        /// Windows: "Windows 11 23H2").
        /// </summary>
        public string? OsVersion { get; set; }
#nullable restore
        /// <summary>Client platform.</summary>
        public DeviceInfo_platform? Platform { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="DeviceInfo"/> and sets the default values.
        /// </summary>
        public DeviceInfo()
        {
            // Starts empty so device fields the map below does not name are kept and sent back.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="DeviceInfo"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static DeviceInfo CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // No discriminator is looked at, so every node yields a plain DeviceInfo.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new DeviceInfo();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // Arch and Platform are read as enum values; when they cannot be read, the property
            // stays null.
            return new Dictionary<string, Action<IParseNode>>
            {
                {"arch", n => { Arch = n.GetEnumValue<global::ZalvaRa.Core.Api.Models.DeviceInfo_arch>(); } },
                {"clientVersion", n => { ClientVersion = n.GetStringValue(); } },
                {"fingerprint", n => { Fingerprint = n.GetStringValue(); } },
                {"hostname", n => { Hostname = n.GetStringValue(); } },
                {"osVersion", n => { OsVersion = n.GetStringValue(); } },
                {"platform", n => { Platform = n.GetEnumValue<global::ZalvaRa.Core.Api.Models.DeviceInfo_platform>(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // A null Arch or Platform leaves the key out of the output rather than writing a
            // default member.
            writer.WriteEnumValue<global::ZalvaRa.Core.Api.Models.DeviceInfo_arch>("arch", Arch);
            writer.WriteStringValue("clientVersion", ClientVersion);
            writer.WriteStringValue("fingerprint", Fingerprint);
            writer.WriteStringValue("hostname", Hostname);
            writer.WriteStringValue("osVersion", OsVersion);
            writer.WriteEnumValue<global::ZalvaRa.Core.Api.Models.DeviceInfo_platform>("platform", Platform);
            // Extra data goes last, after the six known fields.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
