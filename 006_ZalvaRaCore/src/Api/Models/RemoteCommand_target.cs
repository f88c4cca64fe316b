#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace ZalvaRa.Core.Api.Models {
    // Identifies what a remote command applies to: an id together with a kind taken from an enum.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    internal class RemoteCommand_target : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The id property</summary>
        public Guid? Id { get; set; }
        /// <summary>The type property</summary>
        public global::ZalvaRa.Core.Api.Models.RemoteCommand_target_type? Type { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="RemoteCommand_target"/> and sets the default values.
        /// </summary>
        public RemoteCommand_target()
        {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="RemoteCommand_target"/></returns>
        public static global::ZalvaRa.Core.Api.Models.RemoteCommand_target CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // Only a null node is rejected; the node content is not inspected here.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ZalvaRa.Core.Api.Models.RemoteCommand_target();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            return new Dictionary<string, Action<IParseNode>>
            {
                { "id", n => { Id = n.GetGuidValue(); } },
                { "type", n => { Type = n.GetEnumValue<global::ZalvaRa.Core.Api.Models.RemoteCommand_target_type>(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteGuidValue("id", Id);
            // A null Type is passed to the writer the same way as a null id.
            writer.WriteEnumValue<global::ZalvaRa.Core.Api.Models.RemoteCommand_target_type>("type", Type);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
