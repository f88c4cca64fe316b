/*
 * ProjectJsonContext supplies System.Text.Json contract metadata for Int32, nullable Int32, Int64,
 * nullable Int64 and String, and it describes and writes PublicationRecord. Each public type-info
 * accessor caches its result on first use by asking Options, which resolves back into this
 * context. The matching Create_ method first lets a converter registered in the options claim the
 * type, and otherwise uses the library's built-in converter for it. Either way, it stamps the
 * result with this context. PublicationRecordPropInit lists the record's twelve properties with
 * their JSON names and required or nullability rules. PublicationRecordSerializeHandler writes a
 * record straight to a Utf8JsonWriter, leaving out properties whose value is null.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ZalvaRa.Packaging.Projects
{
    internal sealed partial class ProjectJsonContext
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int32> Int32
        {
            // Only the first access does any work, because ??= skips the lookup once _Int32 holds
            // a value. The lookup goes through Options, so any customisation of the options
            // applies. The cast is needed because GetTypeInfo returns the untyped JsonTypeInfo.
            // ??= takes no lock, so two threads reading this at once may both run the lookup, and
            // either result is stored.
            get => _Int32 ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int32>)Options.GetTypeInfo(typeof(global::System.Int32));
        }

        /// <summary>
        /// Builds the Int32 metadata. A converter that the caller registered in options takes
        /// priority over the library's Int32Converter.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int32> Create_Int32(JsonSerializerOptions options)
        {
            // Returns true only when some entry in options.Converters accepts Int32. In that case
            // jsonTypeInfo already wraps that converter, and the built-in one is not used.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Int32>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int32> jsonTypeInfo))
            {
                // This is the fallback when no registered converter claims Int32, so numbers are
                // read and written by the library's standard integer converter.
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Int32>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }

            // Records this context as the resolver that produced the metadata, whichever branch
            // built it, so the info is tied to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }

    internal sealed partial class ProjectJsonContext
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Int32>> NullableInt32
        {
            // Uses the same lazy caching as Int32, keyed on Nullable<Int32>. The serialize handler
            // below uses this property to write Port.
            get => _NullableInt32 ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Int32>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.Int32>));
        }

        /// <summary>
        /// Builds metadata for int?. A converter registered for int? itself wins. Otherwise a
        /// nullable wrapper is built around the converter that the options resolve for plain Int32.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Int32>> Create_NullableInt32(JsonSerializerOptions options)
        {
            // The check is made against the Nullable<Int32> type, so a converter registered only
            // for plain int does not match here. It can still reach the value through the wrapper
            // built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.Int32>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Int32>> jsonTypeInfo))
            {
                // The wrapper gets its inner Int32 converter from options. Because of that, a
                // custom int converter also shapes the non-null values of an int? property.
                JsonConverter customConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Int32>(options);
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.Int32>>(options, customConverter);
            }

            // Tags the metadata with this context, as in every Create_ method.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }

    internal sealed partial class ProjectJsonContext
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int64> Int64
        {
            // Lazily cached Int64 metadata, resolved through Options the same way as Int32.
            get => _Int64 ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int64>)Options.GetTypeInfo(typeof(global::System.Int64));
        }

        /// <summary>
        /// Same pattern as Create_Int32. A converter from options that accepts long wins, and
        /// otherwise the library's Int64Converter is used.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int64> Create_Int64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Int64>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int64> jsonTypeInfo))
            {
                // This is the fallback when no registered converter claims long.
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Int64>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }

    internal sealed partial class ProjectJsonContext
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Int64>> NullableInt64
        {
            // Lazily cached metadata for long?. The serialize handler uses it to write Serial.
            get => _NullableInt64 ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Int64>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.Int64>));
        }

        /// <summary>
        /// Builds long? metadata. A registered converter for long? wins, and otherwise a nullable
        /// wrapper is built around whatever converter the options give for long.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Int64>> Create_NullableInt64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.Int64>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Int64>> jsonTypeInfo))
            {
                // The inner long converter comes from options, so custom handling of long also
                // covers Serial's non-null values.
                JsonConverter customConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Int64>(options);
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.Int64>>(options, customConverter);
            }

            // Links the metadata to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }

    internal sealed partial class ProjectJsonContext
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String> String
        {
            // Lazily cached String metadata, resolved through Options.
            get => _String ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String>)Options.GetTypeInfo(typeof(global::System.String));
        }

        /// <summary>
        /// Same pattern again. A registered string converter wins, and otherwise the library's
        /// StringConverter handles text.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.String>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String> jsonTypeInfo))
            {
                // This is the fallback built-in converter for string values.
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.String>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            // Marks the string metadata as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }

    internal sealed partial class ProjectJsonContext
    {
        /// <summary>
        /// The default <see cref="global::System.Text.Json.JsonSerializerOptions"/> used by the generated serialization context.
        /// </summary>
        /// <remarks>
        /// The default value is equivalent to compiling the following <see cref="global::System.Text.Json.Serialization.JsonSerializerContext"/> declaration:
        /// <code>
        /// [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, NumberHandling = JsonNumberHandling.Strict, ReadCommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false, AllowDuplicateProperties = false, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16)]
        /// [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZalvaRa.Packaging.Projects.PackagerProject))]
        /// [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZalvaRa.Packaging.Projects.ProjectDocumentV1))]
        /// internal sealed partial class ProjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
        /// {
        /// }
        /// </code>
        /// </remarks>
        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Passing null options makes the context fall back to GeneratedSerializerOptions. That is
        /// s_defaultOptions, with the settings described in the remarks above: null properties
        /// omitted on write, strict numbers, no comments or trailing commas, no duplicate or
        /// unknown properties, and a maximum depth of 16.
        /// </summary>
        public ProjectJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="JsonSerializerContext"/> using the provided options.
        /// </summary>
        /// <remarks>Please refer to <see href="https://docs.microsoft.com/dotnet/standard/serialization/system-text-json-source-generation"/> for usage information.</remarks>
        public ProjectJsonContext(global::System.Text.Json.JsonSerializerOptions? options) : base(options)
        {
        }

        /// <summary>
        /// Shared by every Create_ method. It returns true and sets jsonTypeInfo when some
        /// converter in options handles the type, and returns false otherwise.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            // The type is looked up by its exact runtime Type. For Nullable<long>, for example, a
            // converter must accept Nullable<long> itself to be picked up here.
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            // A non-null converter here is already concrete, because any factory has been expanded
            // by ExpandConverter.
            if (converter != null)
            {
                // Wraps the found converter as value metadata. The caller then only has to set
                // OriginatingResolver.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            // The out value is set to null only so that the method compiles on the false path.
            // Callers read it only after a true result.
            jsonTypeInfo = null;
            return false;
        }

        /// <summary>
        /// Scans options.Converters in list order and returns the first converter that accepts the
        /// type. It returns null if none does, and also when the list is empty.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // Order matters. If the list holds a converter A that rejects int and then a converter
            // B that accepts it, B is used. A later converter that also accepts int is never
            // consulted.
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? actualConverter = options.Converters[i];
                // Null entries in the list are skipped rather than dereferenced.
                if (actualConverter != null && actualConverter.CanConvert(type))
                {
                    // CanConvert has just been checked, so validation is turned off to avoid
                    // asking the same converter twice.
                    return ExpandConverter(type, actualConverter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a converter into one that can be used directly for the type. A
        /// JsonConverterFactory is asked to create the concrete converter, and an ordinary
        /// converter is returned unchanged.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            // This check runs only when the caller has not already confirmed compatibility. It
            // fails fast with the converter's type and the target type in the message.
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                // The factory receives both the target type and the options, so the converter it
                // creates can depend on either one.
                converter = factory.CreateConverter(type, options)!;
                // Only one level of expansion is done. A factory that returns null or another
                // factory is rejected, because the result must be able to handle the type by
                // itself.
                if (converter is null or global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            // Resolves through Options instead of building metadata here, so caching and any
            // option-level customisation apply. The bool result is ignored, and typeInfo stays
            // null when the type cannot be resolved.
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        /// <summary>
        /// Builds metadata for the twelve PublicationRecord properties. Slot i in the array holds
        /// infoi, and this order is the order in which properties are described.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PublicationRecordPropInit(JsonSerializerOptions options)
        {
            // The array has twelve slots, one for each property from At through IsClosing,
            // including the ignored one.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            // At is a DateTimeOffset read and written through the typed getter and setter lambdas.
            // It appears in JSON under the camel-case name "at", and each property below follows
            // the same naming pattern.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).At,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).At = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "At",
                JsonPropertyName = "at",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("At", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // CreatePropertyInfo turns the plain value bag into a JsonPropertyInfo bound to these
            // options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // A required property must appear in the incoming JSON. A record without "at" fails to
            // deserialize.
            properties[0].IsRequired = true;

            // Action is a string property, so it gets nullability flags in addition to being
            // required.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).Action,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).Action = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Action",
                JsonPropertyName = "action",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("Action", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Action has to be present in the JSON.
            properties[1].IsRequired = true;
            // Both flags are false, so the value is treated as non-nullable on the getter and
            // setter sides. With RespectNullableAnnotations on in the default options, a JSON null
            // for "action" is not accepted on read.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // DeviceId is a Guid. Being a value type, it needs no nullability flags, only the
            // required flag set below.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).DeviceId,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).DeviceId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceId",
                JsonPropertyName = "deviceId",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("DeviceId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // "deviceId" must be present when reading a record.
            properties[2].IsRequired = true;

            // DeviceName follows the same rule as Action: it is required and non-nullable.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).DeviceName,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).DeviceName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceName",
                JsonPropertyName = "deviceName",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("DeviceName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // Makes DeviceName required.
            properties[3].IsRequired = true;
            // Declares DeviceName's getter and setter as non-nullable, as with Action.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            // Host is described the same way as Action.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).Host,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).Host = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Host",
                JsonPropertyName = "host",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("Host", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Makes Host required.
            properties[4].IsRequired = true;
            // Declares Host's getter and setter as non-nullable.
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            // Folder is described the same way as Action.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).Folder,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).Folder = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Folder",
                JsonPropertyName = "folder",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("Folder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // Makes Folder required.
            properties[5].IsRequired = true;
            // Declares Folder's getter and setter as non-nullable.
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            // FileId is described the same way as Action.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).FileId,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).FileId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FileId",
                JsonPropertyName = "fileId",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("FileId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            // Makes FileId required.
            properties[6].IsRequired = true;
            // Declares FileId's getter and setter as non-nullable.
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            // Serial is a long?. From here on, none of the properties sets IsRequired, so "serial"
            // may be missing from the JSON or be null.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Int64>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).Serial,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).Serial = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Serial",
                JsonPropertyName = "serial",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("Serial", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.Int64>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // No extra flags are set after this, unlike the required string properties above.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            // DestinationId is a Guid?. It is optional and may be null.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).DestinationId,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).DestinationId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DestinationId",
                JsonPropertyName = "destinationId",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("DestinationId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.Guid>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // Port is an int?. It is optional, and its values go through the NullableInt32
            // metadata when written.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Int32>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).Port,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).Port = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Port",
                JsonPropertyName = "port",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("Port", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.Int32>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            // User is a string with no required or nullability flags, so it is the only optional,
            // nullable string in the record.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).User,
                Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.PublicationRecord)obj).User = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "User",
                JsonPropertyName = "user",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("User", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            // IsClosing has IgnoreCondition Always and no getter, setter or JSON name. It is
            // listed so that the metadata covers the property, but it is never read from or
            // written to JSON.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsClosing",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetProperty("IsClosing", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)            };
            // This is the last slot, index 11, which fills the array exactly.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);


            // Every one of the twelve slots has been set at this point.
            return properties;
        }

        /// <summary>
        /// Writes a PublicationRecord directly, without going through the property metadata.
        /// Properties come out in the same order as in PublicationRecordPropInit, except IsClosing,
        /// which is never written.
        /// </summary>
        private void PublicationRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRa.Packaging.Projects.PublicationRecord value)
        {
            // A null record becomes a JSON null instead of an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // At and DeviceId are value types, so they are always written. The strings and
            // nullable values that follow are written only when they hold a value.
            writer.WriteString(PropName_at, value.@At);
            // Action is written only when it is non-null. A record whose Action is null produces
            // no "action" key, which matches the option that omits null values on write.
            if (value.@Action is { } PropValue1)
            {
                writer.WriteString(PropName_action, PropValue1);
            }
            // DeviceId is always written as a Guid string.
            writer.WriteString(PropName_deviceId, value.@DeviceId);
            if (value.@DeviceName is { } PropValue3)
            {
                writer.WriteString(PropName_deviceName, PropValue3);
            }
            if (value.@Host is { } PropValue4)
            {
                writer.WriteString(PropName_host, PropValue4);
            }
            if (value.@Folder is { } PropValue5)
            {
                writer.WriteString(PropName_folder, PropValue5);
            }
            if (value.@FileId is { } PropValue6)
            {
                writer.WriteString(PropName_fileId, PropValue6);
            }
            // Serial is written only when it has a value. For Serial = 42 the output is
            // "serial":42.
            if (value.@Serial is { } PropValue7)
            {
                // The property name is written first, and the value then follows through the
                // serializer.
                writer.WritePropertyName(PropName_serial);
                // The value goes through the NullableInt64 metadata rather than a direct number
                // write, so a custom long or long? converter in options decides how it is written.
                global::System.Text.Json.JsonSerializer.Serialize(writer, PropValue7, NullableInt64);
            }
            if (value.@DestinationId is { } PropValue8)
            {
                writer.WritePropertyName(PropName_destinationId);
                // DestinationId is written through the NullableGuid metadata, so option-level
                // converters apply to it.
                global::System.Text.Json.JsonSerializer.Serialize(writer, PropValue8, NullableGuid);
            }
            if (value.@Port is { } PropValue9)
            {
                writer.WritePropertyName(PropName_port);
                // Port is written through NullableInt32. For Port = 22 the output is "port":22,
                // unless a registered converter changes that.
                global::System.Text.Json.JsonSerializer.Serialize(writer, PropValue9, NullableInt32);
            }
            if (value.@User is { } PropValue10)
            {
                // User is written only when it is non-null, like the other strings.
                writer.WriteString(PropName_user, PropValue10);
            }

            // Closes the object opened above. Every property written before this point belongs to
            // it.
            writer.WriteEndObject();
        }
    }
}
