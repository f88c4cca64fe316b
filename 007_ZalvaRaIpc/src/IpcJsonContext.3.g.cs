using global::System;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;
using global::ZalvaRa.Ipc.Messages;

#pragma warning disable CS0618 // Ignore obsolete member usage (required properties)
#pragma warning disable CS0164 // Ignore unused labels
#pragma warning disable IL2062 // Ignore some unused members
#pragma warning disable IL2067 // Ignore trimming requirements of some deserialization methods
#pragma warning disable IL3051 // Ignore same problem on the the ctor parameters.
#pragma warning disable IL3050 // Ignore AOT compilation warnings

namespace ZalvaRa.Ipc
{
    public sealed partial class IpcJsonContext : JsonSerializerContext
    {
        private static JsonPropertyInfo[] JournalEventPropInit(JsonSerializerOptions options)
        {
            var objectInfo = new JsonPropertyInfo[10];
            objectInfo[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.JournalEvent),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.JournalEvent)obj).Sequence,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sequence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.JournalEvent).GetProperty("Sequence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            objectInfo[0].IsRequired = true;
            objectInfo[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.JournalEvent),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.JournalEvent)obj).At,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "At",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.JournalEvent).GetProperty("At", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            objectInfo[1].IsRequired = true;
            objectInfo[2] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.JournalEvent),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.JournalEvent)obj).Code,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.JournalEvent).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            objectInfo[2].IsRequired = true;
            objectInfo[2].IsGetNullable = false;
            objectInfo[2].IsSetNullable = false;
            objectInfo[3] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.JournalEvent),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.JournalEvent)obj).TunnelId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TunnelId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.JournalEvent).GetProperty("TunnelId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            objectInfo[4] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.JournalEvent),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.JournalEvent)obj).TunnelName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TunnelName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.JournalEvent).GetProperty("TunnelName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            objectInfo[5] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.JournalEvent),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.JournalEvent)obj).ErrorCode,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ErrorCode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.JournalEvent).GetProperty("ErrorCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            objectInfo[6] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.JournalEvent),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.JournalEvent)obj).Cause,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cause",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.JournalEvent).GetProperty("Cause", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            objectInfo[7] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.JournalEvent),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.JournalEvent)obj).Version,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.JournalEvent).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            objectInfo[8] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.JournalEvent),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.JournalEvent)obj).Source,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Source",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.JournalEvent).GetProperty("Source", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            objectInfo[9] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.Nullable<long>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.JournalEvent),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.JournalEvent)obj).PolicySerial,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PolicySerial",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.JournalEvent).GetProperty("PolicySerial", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<long>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            return objectInfo;
        }

        private void JournalEventSerializeHandler(Utf8JsonWriter writer, global::ZalvaRa.Ipc.Messages.JournalEvent? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_sequence, value.Sequence);
            writer.WriteString(PropName_at, value.At);
            {
                var tmp = value.Code;
                if (tmp != null)
                {
                    writer.WriteString(PropName_code, tmp);

                }
            }
            {
                var tmp = value.TunnelId;
                if (tmp != null)
                {
                    writer.WriteString(PropName_tunnelId, tmp);

                }
            }
            {
                var tmp = value.TunnelName;
                if (tmp != null)
                {
                    writer.WriteString(PropName_tunnelName, tmp);

                }
            }
            {
                var tmp = value.ErrorCode;
                if (tmp != null)
                {
                    writer.WriteString(PropName_errorCode, tmp);

                }
            }
            {
                var tmp = value.Cause;
                if (tmp != null)
                {
                    writer.WriteString(PropName_cause, tmp);

                }
            }
            {
                var tmp = value.Version;
                if (tmp != null)
                {
                    writer.WriteString(PropName_version, tmp);

                }
            }
            {
                var tmp = value.Source;
                if (tmp != null)
                {
                    writer.WriteString(PropName_source, tmp);

                }
            }

            {
                var tmp = value.PolicySerial;
                if (tmp.HasValue)
                {
                    writer.WritePropertyName(PropName_policySerial);
                    JsonSerializer.Serialize(writer, tmp, NullableInt64!);

                }
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] JournalEventCtorParamInit() => new JsonParameterInfoValues[]
            {
                new JsonParameterInfoValues
                {
                    Name = "Sequence",
                    ParameterType = typeof(long),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },

                new JsonParameterInfoValues
                {
                    Name = "At",
                    ParameterType = typeof(global::System.DateTimeOffset),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },

                new JsonParameterInfoValues
                {
                    Name = "Code",
                    ParameterType = typeof(string),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },

                new JsonParameterInfoValues
                {
                    Name = "TunnelId",
                    ParameterType = typeof(string),
                    Position = 3,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },

                new JsonParameterInfoValues
                {
                    Name = "TunnelName",
                    ParameterType = typeof(string),
                    Position = 4,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },

                new JsonParameterInfoValues
                {
                    Name = "ErrorCode",
                    ParameterType = typeof(string),
                    Position = 5,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },

                new JsonParameterInfoValues
                {
                    Name = "Cause",
                    ParameterType = typeof(string),
                    Position = 6,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },

                new JsonParameterInfoValues
                {
                    Name = "Version",
                    ParameterType = typeof(string),
                    Position = 7,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },

                new JsonParameterInfoValues
                {
                    Name = "Source",
                    ParameterType = typeof(string),
                    Position = 8,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },

                new JsonParameterInfoValues
                {
                    Name = "PolicySerial",
                    ParameterType = typeof(global::System.Nullable<long>),
                    Position = 9,
                    IsNullable = true,
                    IsMemberInitializer = true,
                }
            };
        public JsonTypeInfo<global::ZalvaRa.Ipc.Messages.MachineSettings> MachineSettings
        {
            get => _MachineSettings ??= (JsonTypeInfo<global::ZalvaRa.Ipc.Messages.MachineSettings>)Options.GetTypeInfo(typeof(global::ZalvaRa.Ipc.Messages.MachineSettings));
        }

        private JsonTypeInfo<global::ZalvaRa.Ipc.Messages.MachineSettings> Create_MachineSettings(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Ipc.Messages.MachineSettings>(options, out JsonTypeInfo<global::ZalvaRa.Ipc.Messages.MachineSettings> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ZalvaRa.Ipc.Messages.MachineSettings>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRa.Ipc.Messages.MachineSettings() { AutoConnect = (bool)args[0], AutoConnectLocked = (bool)args[1], StartWithWindows = (bool)args[2], StartWithWindowsLocked = (bool)args[3], LastTunnelId = (string)args[4], LastTunnelName = (string)args[5], CanChange = (bool)args[6] },
                    PropertyMetadataInitializer = _ => MachineSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = MachineSettingsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.MachineSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = MachineSettingsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ZalvaRa.Ipc.Messages.MachineSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0618 // Ignore obsolete member usage (required properties)
#pragma warning restore CS0164 // Ignore unused labels
#pragma warning restore IL2062 // Ignore some unused members
#pragma warning restore IL2067 // Ignore trimming requirements of some deserialization methods
#pragma warning restore IL3051 // Ignore same problem on the the ctor parameters.
#pragma warning restore IL3050 // Ignore AOT compilation warnings
