#pragma warning disable CS0618

using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace ZalvaRa.Core.Api.Models {
    /// <summary>
    /// Has no AdditionalData, so any key not in the map below is dropped on read and never written.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DiagnosticArchiveMetadata : IParsable 
    {
        /// <summary>Diagnostic package architecture.</summary>
        public string Architecture { get; set; }
        /// <summary>Client creation timestamp.</summary>
        public DateTimeOffset? ClientTimestamp { get; set; }
        /// <summary>Explicit consent value.</summary>
        public bool? Consent { get; set; }
        /// <summary>Consent text identifier.</summary>
        public string ConsentTextId { get; set; }
        /// <summary>Consent text version.</summary>
        public string ConsentVersion { get; set; }
        /// <summary>Diagnostic package locale.</summary>
        public string Locale { get; set; }
        /// <summary>MSI return code.</summary>
        public int? MsiErrorCode { get; set; }
        /// <summary>Operating system version.</summary>
        public string OsVersion { get; set; }
        /// <summary>Client product version.</summary>
        public string ProductVersion { get; set; }
        /// <summary>Diagnostic package source.</summary>
        public string Source { get; set; }
        /// <summary>Client display summary.</summary>
        public string UserMessage { get; set; }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="DiagnosticArchiveMetadata"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static DiagnosticArchiveMetadata CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // This type has no subtypes, so the node serves only for the null check.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new DiagnosticArchiveMetadata();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // Eleven known keys; with no AdditionalData, any other key in the JSON is ignored.
            return new Dictionary<string, Action<IParseNode>>
            {
                {"architecture", n => { Architecture = n.GetStringValue(); } },
                {"clientTimestamp", n => { ClientTimestamp = n.GetDateTimeOffsetValue(); } },
                {"consent", n => { Consent = n.GetBoolValue(); } },
                {"consentTextId", n => { ConsentTextId = n.GetStringValue(); } },
                {"consentVersion", n => { ConsentVersion = n.GetStringValue(); } },
                {"locale", n => { Locale = n.GetStringValue(); } },
                {"msiErrorCode", n => { MsiErrorCode = n.GetIntValue(); } },
                {"osVersion", n => { OsVersion = n.GetStringValue(); } },
                {"productVersion", n => { ProductVersion = n.GetStringValue(); } },
                {"source", n => { Source = n.GetStringValue(); } },
                {"userMessage", n => { UserMessage = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("architecture", Architecture);
            writer.WriteDateTimeOffsetValue("clientTimestamp", ClientTimestamp);
            writer.WriteBoolValue("consent", Consent);
            writer.WriteStringValue("consentTextId", ConsentTextId);
            writer.WriteStringValue("consentVersion", ConsentVersion);
            writer.WriteStringValue("locale", Locale);
            // A null MsiErrorCode leaves the key out entirely, which differs from sending zero.
            writer.WriteIntValue("msiErrorCode", MsiErrorCode);
            writer.WriteStringValue("osVersion", OsVersion);
            writer.WriteStringValue("productVersion", ProductVersion);
            writer.WriteStringValue("source", Source);
            // Nothing follows the last field, because this type keeps no extra data.
            writer.WriteStringValue("userMessage", UserMessage);
        }
    }
}
#pragma warning restore CS0618
