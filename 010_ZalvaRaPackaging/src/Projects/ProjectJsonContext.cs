/*
 * Supplies System.Text.Json contract metadata for DeviceDocumentV1 and DeviceTunnel, so both can
 * be read and written from prebuilt getters, setters and writer code instead of runtime
 * reflection. Each Create_ method first checks whether the options already carry a custom
 * converter for the type, and only otherwise builds a JsonTypeInfo. That JsonTypeInfo combines a
 * parameterless creator, a lazy property initializer and a direct serialize handler. The property
 * initializer fixes JSON names, accessors and required members for reading. The serialize handler
 * writes the same members straight to a Utf8JsonWriter. The DeviceTunnel property resolves its
 * contract once through Options and caches it.
 */
namespace ZalvaRa.Packaging.Projects {
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    
    /// <summary>
    /// Source generated JsonSerializerContext.
    /// </summary>
    internal sealed partial class ProjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver {
        
        /// <summary>
        /// Builds the contract for DeviceDocumentV1 against the given options. The result is either
        /// converter-backed or a full object contract with nine properties, and in both cases it is
        /// stamped with this context as its originating resolver.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.DeviceDocumentV1> Create_DeviceDocumentV1(global::System.Text.Json.JsonSerializerOptions options) {
            // When the options hold a runtime converter that handles DeviceDocumentV1, that
            // converter's type info is returned through the out variable and all generated
            // metadata below is skipped. In that case the property list and serialize handler
            // never take part in reading or writing.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Packaging.Projects.DeviceDocumentV1>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.DeviceDocumentV1> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Packaging.Projects.DeviceDocumentV1> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Packaging.Projects.DeviceDocumentV1>
                {
                    // Deserialization starts from this parameterless constructor and then assigns
                    // each JSON member through the setters in the property list. Any property
                    // absent from the JSON keeps whatever value the constructor gave it.
                    ObjectCreator = static () => new global::ZalvaRa.Packaging.Projects.DeviceDocumentV1(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DeviceDocumentV1PropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = DeviceDocumentV1SerializeHandler
                };
                // Combines the creator, lazy property initializer and serialize handler into the
                // typed contract bound to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalvaRa.Packaging.Projects.DeviceDocumentV1>(options, objectInfo);
                // A null NumberHandling on the type means no per-type override, so the
                // number-handling setting of the options applies.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set after both branches so that a converter-backed contract and a generated one
            // alike report this context as the resolver that produced them.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns the member list used when reading DeviceDocumentV1 and, when the direct handler
        /// is not used, when writing it. Entries are placed by index 0 to 8 in the same order that
        /// DeviceDocumentV1SerializeHandler writes them: id, name, address, architecture,
        /// privateKey, presharedKey, publicKey, installKey, createdAt.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DeviceDocumentV1PropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of infoN blocks below. Adding a member without
            // growing it throws IndexOutOfRangeException, and shrinking it leaves a null slot.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

            // Maps the Guid property Id to the camel-cased JSON key "id". The getter and setter
            // cast the boxed object back to DeviceDocumentV1, so they must only receive instances
            // of that type.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).Id,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = "id",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marks "id" as required, so reading a JSON object without that key fails with a
            // JsonException. Without this, a missing key would leave whatever value the
            // constructor gave Id.
            properties[0].IsRequired = true;

            // Maps Name to "name". This is the only string member below that is marked required
            // and non-nullable.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).Name,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).Name = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Makes "name" mandatory when reading, in the same way as "id".
            properties[1].IsRequired = true;
            // These two flags declare that Name is not expected to be null when read from the
            // object or assigned from JSON. The library acts on them only when the options enable
            // nullable-annotation checking. On write, the direct handler separately skips a null
            // Name rather than writing it.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).Address,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).Address = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Address",
                JsonPropertyName = "address",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1).GetProperty("Address", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Address is optional: neither required nor flagged for nullability. When "address" is
            // absent, the value set by the DeviceDocumentV1 constructor remains.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Architecture follows the same optional pattern as Address, under the JSON key
            // "architecture".
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).Architecture,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).Architecture = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Architecture",
                JsonPropertyName = "architecture",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1).GetProperty("Architecture", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // PrivateKey, PresharedKey, PublicKey and InstallKey are all optional strings built
            // the same way as Address. Each uses the camel-cased JSON key shown in
            // JsonPropertyName, and each is left out of output when null.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).PrivateKey,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).PrivateKey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PrivateKey",
                JsonPropertyName = "privateKey",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1).GetProperty("PrivateKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).PresharedKey,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).PresharedKey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PresharedKey",
                JsonPropertyName = "presharedKey",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1).GetProperty("PresharedKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).PublicKey,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).PublicKey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PublicKey",
                JsonPropertyName = "publicKey",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1).GetProperty("PublicKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).InstallKey,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).InstallKey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InstallKey",
                JsonPropertyName = "installKey",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1).GetProperty("InstallKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            // Maps CreatedAt to "createdAt". Because DateTimeOffset is a value type, the value is
            // always present on the object even when the JSON lacks it, unless the required flag
            // below rejects that input.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset> info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).CreatedAt,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.DeviceDocumentV1)obj).CreatedAt = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedAt",
                JsonPropertyName = "createdAt",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceDocumentV1).GetProperty("CreatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            // Requires "createdAt" on read, so documents missing the timestamp are rejected
            // instead of being read with the constructor's value.
            properties[8].IsRequired = true;
            return properties;
        }
        /// <summary>
        /// Writes one DeviceDocumentV1 as a JSON object in fixed member order. Value-type members
        /// are always written, and each string member is written only when non-null. For example,
        /// an object with Id, Name and CreatedAt set and all other strings null produces exactly
        /// three keys: "id", "name" and "createdAt".
        /// </summary>
        private void DeviceDocumentV1SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRa.Packaging.Projects.DeviceDocumentV1 value)
        {
            // A null instance is written as the JSON literal null instead of an object, so no
            // property is read from it.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // Id is a value type, so it is written unconditionally. Utf8JsonWriter formats a Guid
            // as a quoted string of 32 hex digits in 8-4-4-4-12 groups.
            writer.WriteString(PropName_id, value.Id);
            // Each string is read once into a local, then checked and written from that local. A
            // null value produces no key at all rather than "name": null, and this handler does
            // not consult the options' ignore settings.
            var __value_Name = value.Name;
            if (__value_Name != null)
            {
                writer.WriteString(PropName_name, __value_Name);
            }
            var __value_Address = value.Address;
            if (__value_Address != null)
            {
                writer.WriteString(PropName_address, __value_Address);
            }
            var __value_Architecture = value.Architecture;
            if (__value_Architecture != null)
            {
                writer.WriteString(PropName_architecture, __value_Architecture);
            }
            var __value_PrivateKey = value.PrivateKey;
            if (__value_PrivateKey != null)
            {
                writer.WriteString(PropName_privateKey, __value_PrivateKey);
            }
            var __value_PresharedKey = value.PresharedKey;
            if (__value_PresharedKey != null)
            {
                writer.WriteString(PropName_presharedKey, __value_PresharedKey);
            }
            var __value_PublicKey = value.PublicKey;
            if (__value_PublicKey != null)
            {
                writer.WriteString(PropName_publicKey, __value_PublicKey);
            }
            var __value_InstallKey = value.InstallKey;
            if (__value_InstallKey != null)
            {
                writer.WriteString(PropName_installKey, __value_InstallKey);
            }
            // CreatedAt is always written. Utf8JsonWriter emits it as an ISO 8601 string including
            // its offset.
            writer.WriteString(PropName_createdAt, value.CreatedAt);
            // Closes the object opened before "id"; every path after the null check reaches this
            // call.
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.DeviceTunnel> DeviceTunnel {
            // On first access the contract is obtained from Options.GetTypeInfo, which may return
            // a converter-backed contract if the options supply one. The result is then kept in
            // _DeviceTunnel for later calls. The cast assumes the resolver returns JsonTypeInfo
            // for DeviceTunnel, and a null cache field triggers the lookup again.
            get => _DeviceTunnel ?? (_DeviceTunnel = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.DeviceTunnel>)Options.GetTypeInfo(typeof(global::ZalvaRa.Packaging.Projects.DeviceTunnel)));
        }
        
        /// <summary>
        /// Builds the DeviceTunnel contract using the same steps as Create_DeviceDocumentV1. A
        /// custom converter in the options takes precedence; otherwise the object contract below is
        /// used.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.DeviceTunnel> Create_DeviceTunnel(global::System.Text.Json.JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Packaging.Projects.DeviceTunnel>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.DeviceTunnel> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Packaging.Projects.DeviceTunnel> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Packaging.Projects.DeviceTunnel>
                {
                    // DeviceTunnel is likewise created through its parameterless constructor
                    // before members are assigned from JSON.
                    ObjectCreator = static () => new global::ZalvaRa.Packaging.Projects.DeviceTunnel(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DeviceTunnelPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.DeviceTunnel).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = DeviceTunnelSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalvaRa.Packaging.Projects.DeviceTunnel>(options, objectInfo);
                // Leaves number handling to the options for this type, as for DeviceDocumentV1.
                jsonTypeInfo.NumberHandling = null;
            }
            // Stamps this context on the contract whichever branch produced it, matching
            // Create_DeviceDocumentV1.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
