#pragma warning disable 1591 // CS1591: suppress missing-XML-doc warnings in generated code
namespace ZalvaRa.Packaging.Api
{
    internal sealed partial class ApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        #region typeinfo
        private static readonly global::System.Text.Json.JsonEncodedText PropName_objectGuid = global::System.Text.Json.JsonEncodedText.Encode("objectGuid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_upn = global::System.Text.Json.JsonEncodedText.Encode("upn");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_installKeyExpiresAt = global::System.Text.Json.JsonEncodedText.Encode("installKeyExpiresAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_installKeyNoExpiry = global::System.Text.Json.JsonEncodedText.Encode("installKeyNoExpiry");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_welcome = global::System.Text.Json.JsonEncodedText.Encode("welcome");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_installRights = global::System.Text.Json.JsonEncodedText.Encode("installRights");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_subjectSource = global::System.Text.Json.JsonEncodedText.Encode("subjectSource");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_subjectId = global::System.Text.Json.JsonEncodedText.Encode("subjectId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_device = global::System.Text.Json.JsonEncodedText.Encode("device");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_profile = global::System.Text.Json.JsonEncodedText.Encode("profile");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_platform = global::System.Text.Json.JsonEncodedText.Encode("platform");
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<bool>> NullableBoolean { get; }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset { get; }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>> NullableDateTimeOffset { get; }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Api.InstallRights> InstallRights { get; }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Api.NewPeerRequest> NewPeerRequest { get; }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Api.WelcomeData> WelcomeData { get; }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Api.NewPeerRequest> Create_NewPeerRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Packaging.Api.NewPeerRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Api.NewPeerRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Packaging.Api.NewPeerRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRa.Packaging.Api.NewPeerRequest
                    {
                        ObjectGuid = ((global::System.String?)args[0]),
                        SubjectSource = ((global::System.String?)args[1]),
                        SubjectId = ((global::System.String?)args[2]),
                        Upn = ((global::System.String?)args[3]),
                        Device = ((global::System.String?)args[4]),
                        Profile = ((global::System.String?)args[5]),
                        Platform = ((global::System.String?)args[6]),
                        InstallKeyExpiresAt = ((global::System.Nullable<global::System.DateTimeOffset>)args[7]),
                        InstallKeyNoExpiry = ((global::System.Nullable<global::System.Boolean>)args[8]),
                        Welcome = ((global::ZalvaRa.Packaging.Api.WelcomeData?)args[9]),
                        InstallRights = ((global::ZalvaRa.Packaging.Api.InstallRights)args[10])
                    },
                    PropertyMetadataInitializer = _ => ApiJsonContext.NewPeerRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = ApiJsonContext.NewPeerRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { }, modifiers: null),
                    SerializeHandler = NewPeerRequestSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalvaRa.Packaging.Api.NewPeerRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] NewPeerRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[11];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).ObjectGuid,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ObjectGuid",
                JsonPropertyName = "objectGuid",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("ObjectGuid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), new global::System.Type[] { }, modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).SubjectSource,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SubjectSource",
                JsonPropertyName = "subjectSource",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("SubjectSource", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), new global::System.Type[] { }, modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).SubjectId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SubjectId",
                JsonPropertyName = "subjectId",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("SubjectId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), new global::System.Type[] { }, modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).Upn,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Upn",
                JsonPropertyName = "upn",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("Upn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), new global::System.Type[] { }, modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).Device,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Device",
                JsonPropertyName = "device",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("Device", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), new global::System.Type[] { }, modifiers: null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).Profile,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Profile",
                JsonPropertyName = "profile",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("Profile", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), new global::System.Type[] { }, modifiers: null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info5);
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).Platform,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Platform",
                JsonPropertyName = "platform",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("Platform", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), new global::System.Type[] { }, modifiers: null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info6);
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).InstallKeyExpiresAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InstallKeyExpiresAt",
                JsonPropertyName = "installKeyExpiresAt",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("InstallKeyExpiresAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset?), new global::System.Type[] { }, modifiers: null)
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info7);
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).InstallKeyNoExpiry,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InstallKeyNoExpiry",
                JsonPropertyName = "installKeyNoExpiry",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("InstallKeyNoExpiry", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean?), new global::System.Type[] { }, modifiers: null)
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean?>(options, info8);
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalvaRa.Packaging.Api.WelcomeData?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).Welcome,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Welcome",
                JsonPropertyName = "welcome",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("Welcome", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::ZalvaRa.Packaging.Api.WelcomeData), new global::System.Type[] { }, modifiers: null)
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::ZalvaRa.Packaging.Api.WelcomeData?>(options, info9);
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalvaRa.Packaging.Api.InstallRights>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Packaging.Api.NewPeerRequest)obj).InstallRights,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InstallRights",
                JsonPropertyName = "installRights",
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Api.NewPeerRequest).GetProperty("InstallRights", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::ZalvaRa.Packaging.Api.InstallRights), new global::System.Type[] { }, modifiers: null)
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::ZalvaRa.Packaging.Api.InstallRights>(options, info10);
            return properties;
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private void NewPeerRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRa.Packaging.Api.NewPeerRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            var valueObjectGuid = value.ObjectGuid;
            if (valueObjectGuid != null)
            {
                writer.WriteString(PropName_objectGuid, valueObjectGuid);
            }
            var valueSubjectSource = value.SubjectSource;
            if (valueSubjectSource != null)
            {
                writer.WriteString(PropName_subjectSource, valueSubjectSource);
            }
            var valueSubjectId = value.SubjectId;
            if (valueSubjectId != null)
            {
                writer.WriteString(PropName_subjectId, valueSubjectId);
            }
            var valueUpn = value.Upn;
            if (valueUpn != null)
            {
                writer.WriteString(PropName_upn, valueUpn);
            }
            var valueDevice = value.Device;
            if (valueDevice != null)
            {
                writer.WriteString(PropName_device, valueDevice);
            }
            var valueProfile = value.Profile;
            if (valueProfile != null)
            {
                writer.WriteString(PropName_profile, valueProfile);
            }
            var valuePlatform = value.Platform;
            if (valuePlatform != null)
            {
                writer.WriteString(PropName_platform, valuePlatform);
            }
            var valueInstallKeyExpiresAt = value.InstallKeyExpiresAt;
            if (valueInstallKeyExpiresAt.HasValue)
            {
                writer.WritePropertyName(PropName_installKeyExpiresAt);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueInstallKeyExpiresAt, NullableDateTimeOffset);
            }
            var valueInstallKeyNoExpiry = value.InstallKeyNoExpiry;
            if (valueInstallKeyNoExpiry.HasValue)
            {
                writer.WritePropertyName(PropName_installKeyNoExpiry);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueInstallKeyNoExpiry, NullableBoolean);
            }
            var valueWelcome = value.Welcome;
            if (valueWelcome != null)
            {
                writer.WritePropertyName(PropName_welcome);
                WelcomeDataSerializeHandler(writer, valueWelcome);
            }
            var valueInstallRights = value.InstallRights;
            if ((global::System.Object)valueInstallRights != null)
            {
                writer.WritePropertyName(PropName_installRights);
                InstallRightsSerializeHandler(writer, valueInstallRights);
            }
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] NewPeerRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ObjectGuid",
                ParameterType = typeof(global::System.String),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SubjectSource",
                ParameterType = typeof(global::System.String),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SubjectId",
                ParameterType = typeof(global::System.String),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Upn",
                ParameterType = typeof(global::System.String),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Device",
                ParameterType = typeof(global::System.String),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Profile",
                ParameterType = typeof(global::System.String),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Platform",
                ParameterType = typeof(global::System.String),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "InstallKeyExpiresAt",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "InstallKeyNoExpiry",
                ParameterType = typeof(global::System.Boolean?),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Welcome",
                ParameterType = typeof(global::ZalvaRa.Packaging.Api.WelcomeData),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "InstallRights",
                ParameterType = typeof(global::ZalvaRa.Packaging.Api.InstallRights),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Api.PeerRecord> PeerRecord
        {
            get => _PeerRecord ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Api.PeerRecord>)Options.GetTypeInfo(typeof(global::ZalvaRa.Packaging.Api.PeerRecord));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Api.PeerRecord> _PeerRecord;
        #endregion
    }
}
#pragma warning restore 1591
