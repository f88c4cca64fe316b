#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    // Full result of a sync: organization, trust, policy, signing keys, branding theme, tunnels,
    // revocation flag and the next sync interval.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    internal class SyncResponse : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The organizationId property</summary>
        public Guid? OrganizationId { get; set; }
        /// <summary>The organizationName property</summary>
        public string? OrganizationName { get; set; }
        /// <summary>The organizationTrust property</summary>
        public global::ZalvaRa.Core.Api.Models.OrganizationTrust? OrganizationTrust { get; set; }
        /// <summary>The policy property</summary>
        public global::ZalvaRa.Core.Api.Models.Policy? Policy { get; set; }
        /// <summary>The revoked property</summary>
        public bool? Revoked { get; set; }
        /// <summary>The signingKeys property</summary>
        public List<global::ZalvaRa.Core.Api.Models.SigningKey>? SigningKeys { get; set; }
        /// <summary>The syncIntervalSeconds property</summary>
        public int? SyncIntervalSeconds { get; set; }
        /// <summary>The theme property</summary>
        public global::ZalvaRa.Core.Api.Models.Theme? Theme { get; set; }
        /// <summary>The tunnels property</summary>
        public List<global::ZalvaRa.Core.Api.Models.TunnelConfig>? Tunnels { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="SyncResponse"/> and sets the default values.
        /// </summary>
        public SyncResponse()
        {
            // Unknown response fields are kept so a newer server's additions survive a round trip.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="SyncResponse"/></returns>
        public static global::ZalvaRa.Core.Api.Models.SyncResponse CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            // The node is not inspected, so this class is always the result regardless of content.
            return new global::ZalvaRa.Core.Api.Models.SyncResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // Each nested type is built through its own CreateFromDiscriminatorValue, and any
            // unknown keys inside it go to that object's AdditionalData.
            return new Dictionary<string, Action<IParseNode>>
            {
                { "organizationId", n => { OrganizationId = n.GetGuidValue(); } },
                { "organizationName", n => { OrganizationName = n.GetStringValue(); } },
                { "organizationTrust", n => { OrganizationTrust = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.OrganizationTrust>(global::ZalvaRa.Core.Api.Models.OrganizationTrust.CreateFromDiscriminatorValue); } },
                { "policy", n => { Policy = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.Policy>(global::ZalvaRa.Core.Api.Models.Policy.CreateFromDiscriminatorValue); } },
                { "revoked", n => { Revoked = n.GetBoolValue(); } },
                { "signingKeys", n => { SigningKeys = n.GetCollectionOfObjectValues<global::ZalvaRa.Core.Api.Models.SigningKey>(global::ZalvaRa.Core.Api.Models.SigningKey.CreateFromDiscriminatorValue)?.AsList(); } },
                { "syncIntervalSeconds", n => { SyncIntervalSeconds = n.GetIntValue(); } },
                { "theme", n => { Theme = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.Theme>(global::ZalvaRa.Core.Api.Models.Theme.CreateFromDiscriminatorValue); } },
                { "tunnels", n => { Tunnels = n.GetCollectionOfObjectValues<global::ZalvaRa.Core.Api.Models.TunnelConfig>(global::ZalvaRa.Core.Api.Models.TunnelConfig.CreateFromDiscriminatorValue)?.AsList(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteGuidValue("organizationId", OrganizationId);
            writer.WriteStringValue("organizationName", OrganizationName);
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.OrganizationTrust>("organizationTrust", OrganizationTrust);
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.Policy>("policy", Policy);
            // A null Revoked is written as null and not turned into false.
            writer.WriteBoolValue("revoked", Revoked);
            writer.WriteCollectionOfObjectValues<global::ZalvaRa.Core.Api.Models.SigningKey>("signingKeys", SigningKeys);
            writer.WriteIntValue("syncIntervalSeconds", SyncIntervalSeconds);
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.Theme>("theme", Theme);
            writer.WriteCollectionOfObjectValues<global::ZalvaRa.Core.Api.Models.TunnelConfig>("tunnels", Tunnels);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
