#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    // Model for a signed command sent from the server; every property is nullable, so an absent
    // JSON field stays null rather than taking a default.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    internal class RemoteCommand : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The expiresAt property</summary>
        public DateTimeOffset? ExpiresAt { get; set; }
        /// <summary>The id property</summary>
        public Guid? Id { get; set; }
        /// <summary>The issuedAt property</summary>
        public DateTimeOffset? IssuedAt { get; set; }
        /// <summary>The keyId property</summary>
        public string? KeyId { get; set; }
        /// <summary>The organizationId property</summary>
        public Guid? OrganizationId { get; set; }
        /// <summary>The payload property</summary>
        public RemoteCommand_payload? Payload { get; set; }
        /// <summary>The signature property</summary>
        public string? Signature { get; set; }
        /// <summary>The target property</summary>
        public RemoteCommand_target? Target { get; set; }
        /// <summary>The type property</summary>
        public string? Type { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="RemoteCommand"/> and sets the default values.
        /// </summary>
        public RemoteCommand()
        {
            // Fields the model does not declare land here when parsing, so they can be written
            // back out instead of being dropped.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="RemoteCommand"/></returns>
        public static global::ZalvaRa.Core.Api.Models.RemoteCommand CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // The node is only checked for null; no discriminator is read, so the result is always
            // a plain RemoteCommand.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ZalvaRa.Core.Api.Models.RemoteCommand();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // Keys must match the JSON property names exactly; a key that is renamed here sends
            // that field to AdditionalData instead of its property.
            return new Dictionary<string, Action<IParseNode>>
            {
                { "expiresAt", n => { ExpiresAt = n.GetDateTimeOffsetValue(); } },
                { "id", n => { Id = n.GetGuidValue(); } },
                { "issuedAt", n => { IssuedAt = n.GetDateTimeOffsetValue(); } },
                { "keyId", n => { KeyId = n.GetStringValue(); } },
                { "organizationId", n => { OrganizationId = n.GetGuidValue(); } },
                { "payload", n => { Payload = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.RemoteCommand_payload>(global::ZalvaRa.Core.Api.Models.RemoteCommand_payload.CreateFromDiscriminatorValue); } },
                { "signature", n => { Signature = n.GetStringValue(); } },
                { "target", n => { Target = n.GetObjectValue<global::ZalvaRa.Core.Api.Models.RemoteCommand_target>(global::ZalvaRa.Core.Api.Models.RemoteCommand_target.CreateFromDiscriminatorValue); } },
                { "type", n => { Type = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteDateTimeOffsetValue("expiresAt", ExpiresAt);
            writer.WriteGuidValue("id", Id);
            writer.WriteDateTimeOffsetValue("issuedAt", IssuedAt);
            writer.WriteStringValue("keyId", KeyId);
            writer.WriteGuidValue("organizationId", OrganizationId);
            // Payload carries no declared fields, so all of its content travels through that
            // object's AdditionalData.
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.RemoteCommand_payload>("payload", Payload);
            writer.WriteStringValue("signature", Signature);
            writer.WriteObjectValue<global::ZalvaRa.Core.Api.Models.RemoteCommand_target>("target", Target);
            writer.WriteStringValue("type", Type);
            // Additional data is written last, after the declared fields; an entry that shares a
            // name with a declared field would appear twice in the output.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
