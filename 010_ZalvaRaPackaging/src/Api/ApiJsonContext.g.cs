#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS8597 // Thrown value may be null.
#pragma warning disable SYSLIB1222 // Target parameter types of the property setter and the get method should match.
#pragma warning disable SYSLIB1223 // Return type does not match the field type of the required member.
#nullable disable annotations // Disable nullable analysis for generated code.

namespace ZalvaRa.Packaging.Api
{
    internal sealed partial class ApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Api.ConfiguratorCodeRecord> Create_ConfiguratorCodeRecord(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Packaging.Api.ConfiguratorCodeRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Api.ConfiguratorCodeRecord> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Packaging.Api.ConfiguratorCodeRecord>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRa.Packaging.Api.ConfiguratorCodeRecord { Id = ((global::System.Guid)args[0]), Application = ((global::System.String)args[1]), Account = ((global::System.String)args[2]), MaskedEmail = ((global::System.String)args[3]), Kind = ((global::System.String)args[4]), Tenant = ((global::System.String)args[5]), CreatedAt = ((global::System.Nullable<global::System.DateTimeOffset>)args[6]), CreatedBy = ((global::System.String)args[7]), ExpiresAt = ((global::System.Nullable<global::System.DateTimeOffset>)args[8]), State = ((global::System.String)args[9]), ClaimedAt = ((global::System.Nullable<global::System.DateTimeOffset>)args[10]), ConfirmedAt = ((global::System.Nullable<global::System.DateTimeOffset>)args[11]), ConsumedAt = ((global::System.Nullable<global::System.DateTimeOffset>)args[12]), RevokedAt = ((global::System.Nullable<global::System.DateTimeOffset>)args[13]), PinSends = ((global::System.Nullable<int>)args[14]) },
                    PropertyMetadataInitializer = _ => ConfiguratorCodeRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = ConfiguratorCodeRecordCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.ConfiguratorCodeRecord).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = ConfiguratorCodeRecordSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
