#pragma warning disable CS9113 // Parameter is unread.
#nullable enable annotations

#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable IL2026 // Suppress errors for self reflection
#pragma warning disable IL3050 // Suppress errors for self reflection

namespace ZalvaRa.Ipc
{
    public sealed partial class IpcJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void IReadOnlyListSessionRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.SessionRecord>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::ZalvaRa.Ipc.Messages.SessionRecord item in value)
            {
                SessionRecordSerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelPeerDetails>> IReadOnlyListTunnelPeerDetails
        {
            get => _IReadOnlyListTunnelPeerDetails ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelPeerDetails>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelPeerDetails>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelPeerDetails>> Create_IReadOnlyListTunnelPeerDetails(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelPeerDetails>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelPeerDetails>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelPeerDetails>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListTunnelPeerDetailsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelPeerDetails>, global::ZalvaRa.Ipc.Messages.TunnelPeerDetails>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListTunnelPeerDetailsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelPeerDetails>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::ZalvaRa.Ipc.Messages.TunnelPeerDetails item in value)
            {
                TunnelPeerDetailsSerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelSummary>> IReadOnlyListTunnelSummary
        {
            get => _IReadOnlyListTunnelSummary ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelSummary>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelSummary>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelSummary>> Create_IReadOnlyListTunnelSummary(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelSummary>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelSummary>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelSummary>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListTunnelSummarySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelSummary>, global::ZalvaRa.Ipc.Messages.TunnelSummary>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListTunnelSummarySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.TunnelSummary>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::ZalvaRa.Ipc.Messages.TunnelSummary item in value)
            {
                TunnelSummarySerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.ValidationIssue>> IReadOnlyListValidationIssue
        {
            get => _IReadOnlyListValidationIssue ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.ValidationIssue>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.ValidationIssue>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.ValidationIssue>> Create_IReadOnlyListValidationIssue(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.ValidationIssue>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.ValidationIssue>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.ValidationIssue>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListValidationIssueSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.ValidationIssue>, global::ZalvaRa.Ipc.Messages.ValidationIssue>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListValidationIssueSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.ValidationIssue>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::ZalvaRa.Ipc.Messages.ValidationIssue item in value)
            {
                ValidationIssueSerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString
        {
            get => _IReadOnlyListString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListStringSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (string item in value)
            {
                writer.WriteStringValue(item);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get => _DateTimeOffset ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> NullableDateTimeOffset
        {
            get => _NullableDateTimeOffset ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> Create_NullableDateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest> ApplyProfileUpdateRequest
        {
            get => _ApplyProfileUpdateRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest>)Options.GetTypeInfo(typeof(global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest> Create_ApplyProfileUpdateRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest(){ Serial = (long)args[0], NoticeId = (long)args[1], AcknowledgesInterruption = (bool)args[2] },
                    PropertyMetadataInitializer = _ => ApplyProfileUpdateRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = ApplyProfileUpdateRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = ApplyProfileUpdateRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ApplyProfileUpdateRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest)obj).Serial,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Serial",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest).GetProperty("Serial", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);
            properties[0].IsRequired = true;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest)obj).NoticeId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NoticeId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest).GetProperty("NoticeId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info1);
            properties[1].IsRequired = true;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest)obj).AcknowledgesInterruption,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AcknowledgesInterruption",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest).GetProperty("AcknowledgesInterruption", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            properties[2].IsRequired = true;
            return properties;
        }

        private void ApplyProfileUpdateRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRa.Ipc.Messages.ApplyProfileUpdateRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_serial, value.Serial);
            writer.WriteNumber(PropName_noticeId, value.NoticeId);
            writer.WriteBoolean(PropName_acknowledgesInterruption, value.AcknowledgesInterruption);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ApplyProfileUpdateRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Serial",
                ParameterType = typeof(long),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "NoticeId",
                ParameterType = typeof(long),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "AcknowledgesInterruption",
                ParameterType = typeof(bool),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.DeviceStatus> DeviceStatus
        {
            get => _DeviceStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.DeviceStatus>)Options.GetTypeInfo(typeof(global::ZalvaRa.Ipc.Messages.DeviceStatus));
        }
    }
}
#nullable restore
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore IL2026
#pragma warning restore IL3050
#pragma warning restore CS9113 // Parameter is unread.
