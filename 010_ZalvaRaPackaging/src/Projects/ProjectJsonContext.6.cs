/*
 * Supplies System.Text.Json contract metadata and a direct writer for two project types,
 * PublicationRecord and ProjectTunnel, inside the partial ProjectJsonContext. The
 * PublicationRecord property caches the type info that the options resolve.
 * Create_PublicationRecord builds that info, either from a runtime custom converter or from an
 * object contract. ProjectTunnelPropInit lists the five ProjectTunnel properties the reader binds
 * by JSON name. ProjectTunnelSerializeHandler writes a tunnel straight to a Utf8JsonWriter and
 * hands nested template, router and pool objects to their own handlers.
 */
using ZalvaRa.Packaging.Projects;

namespace ZalvaRa.Packaging.Projects;

internal sealed partial class ProjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.PublicationRecord> PublicationRecord
    {
        // The first read asks Options.GetTypeInfo for the metadata and stores it in
        // _PublicationRecord. Later reads return the stored instance without going back to the
        // options.
        get => _PublicationRecord ?? (_PublicationRecord = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.PublicationRecord>)Options.GetTypeInfo(typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.PublicationRecord> Create_PublicationRecord(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If the options carry a runtime custom converter for PublicationRecord, the helper
        // returns metadata built around that converter. The object contract below is then skipped,
        // and only the resolver assignment after the block still runs.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Packaging.Projects.PublicationRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.PublicationRecord>? jsonTypeInfo))
        {
            // The contract creates instances through the public parameterless constructor. It
            // builds its property list lazily through PublicationRecordPropInit and writes through
            // PublicationRecordSerializeHandler. No constructor parameters take part in
            // deserialization, since both parameterized hooks are null.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Packaging.Projects.PublicationRecord> objectInfo = new()
            {
                ObjectCreator = static () => new global::ZalvaRa.Packaging.Projects.PublicationRecord(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => PublicationRecordPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PublicationRecord).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = PublicationRecordSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalvaRa.Packaging.Projects.PublicationRecord>(options, objectInfo);
            // A null NumberHandling adds no per-type override, so number handling comes from the
            // options.
            jsonTypeInfo.NumberHandling = null;
        }

        // Both branches reach this line, so the returned info always records this context as its
        // originating resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The order of the five entries is the order in which the serializer sees the properties. Each
    /// entry maps a CLR property to a lowercase JSON name and marks it as required.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProjectTunnelPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The array length must equal the number of infoN blocks below. Adding a property without
        // raising it throws IndexOutOfRangeException when the list is built.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.ProjectTunnel),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.ProjectTunnel)obj).Id,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.ProjectTunnel)obj).Id = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = "id",
            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.ProjectTunnel).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
        // A required property makes deserialization throw JsonException when the "id" key is
        // missing from the input object. A default-valued Id that is present still passes.
        properties[0].IsRequired = true;
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.ProjectTunnel),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.ProjectTunnel)obj).Enabled,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.ProjectTunnel)obj).Enabled = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Enabled",
            JsonPropertyName = "enabled",
            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.ProjectTunnel).GetProperty("Enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);
        // Requiring "enabled" means a payload that leaves it out fails to load instead of quietly
        // reading false.
        properties[1].IsRequired = true;
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalvaRa.Packaging.Projects.ProjectTemplate>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.ProjectTunnel),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.ProjectTunnel)obj).Template,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.ProjectTunnel)obj).Template = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Template",
            JsonPropertyName = "template",
            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.ProjectTunnel).GetProperty("Template", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::ZalvaRa.Packaging.Projects.ProjectTemplate), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::ZalvaRa.Packaging.Projects.ProjectTemplate>(options, info2);
        properties[2].IsRequired = true;
        // Marking the getter and setter non-nullable lets options that enforce nullable
        // annotations reject a null "template". Id and Enabled are value types and need no such
        // flag.
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalvaRa.Packaging.Projects.ProjectRouter>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.ProjectTunnel),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.ProjectTunnel)obj).Router,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.ProjectTunnel)obj).Router = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Router",
            JsonPropertyName = "router",
            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.ProjectTunnel).GetProperty("Router", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::ZalvaRa.Packaging.Projects.ProjectRouter), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::ZalvaRa.Packaging.Projects.ProjectRouter>(options, info3);
        properties[3].IsRequired = true;
        // Router gets the same required, non-nullable treatment as Template.
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalvaRa.Packaging.Projects.ProjectPool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.ProjectTunnel),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.ProjectTunnel)obj).Pool,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.ProjectTunnel)obj).Pool = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Pool",
            JsonPropertyName = "pool",
            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.ProjectTunnel).GetProperty("Pool", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::ZalvaRa.Packaging.Projects.ProjectPool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::ZalvaRa.Packaging.Projects.ProjectPool>(options, info4);
        properties[4].IsRequired = true;
        // Pool follows the same pattern as Template and Router. Together with the two entries
        // above, all three reference-typed properties reject null when annotations are enforced.
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;
        return properties;
    }
    /// <summary>
    /// Writes a ProjectTunnel directly, without consulting the metadata above. The keys and their
    /// order here follow the list in ProjectTunnelPropInit.
    /// </summary>
    private void ProjectTunnelSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRa.Packaging.Projects.ProjectTunnel? value)
    {
        // A null tunnel becomes the JSON literal null rather than an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // The Guid is written as a JSON string, and Enabled is written as a true or false literal.
        writer.WriteString(PropName_id, value.Id);
        writer.WriteBoolean(PropName_enabled, value.Enabled);
        // Reading the property into a local once keeps the null check and the write on the same
        // value. A null template is omitted entirely, key included, rather than written as null.
        var __value_Template = value.Template;
        if (__value_Template != null)
        {
            writer.WritePropertyName(PropName_template);
            // The nested handler writes to the same writer, so the template object appears as the
            // value of the property name written just above. Reversing these two calls would
            // produce invalid JSON.
            ProjectTemplateSerializeHandler(writer, __value_Template);
        }

        var __value_Router = value.Router;
        if (__value_Router != null)
        {
            writer.WritePropertyName(PropName_router);
            ProjectRouterSerializeHandler(writer, __value_Router);
        }

        // Router and Pool follow the same pattern as Template: they are skipped when null and
        // delegated to their own handlers otherwise.
        var __value_Pool = value.Pool;
        if (__value_Pool != null)
        {
            writer.WritePropertyName(PropName_pool);
            ProjectPoolSerializeHandler(writer, __value_Pool);
        }

        // This closes the object opened by WriteStartObject. Every early exit above returns before
        // the object is opened, so the start and end calls stay paired.
        writer.WriteEndObject();
    }
}
