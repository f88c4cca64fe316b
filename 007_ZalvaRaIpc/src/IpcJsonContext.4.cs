#pragma warning disable

namespace ZalvaRa.Ipc
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::ZalvaRa.Ipc.Messages;

    public sealed partial class IpcJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the per-property contract for PackageRequest, with the Package string at index 0
        /// and the AllowUnsigned flag at index 1. Each getter casts the boxed object back to
        /// PackageRequest and reads the property directly, with no reflection when values are read.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PackageRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of slots filled below; a slot left unfilled
            // would stay null in the returned contract.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            // The setter throws InvalidOperationException because Package is init-only, so on read
            // its value goes through the parameter slot named "Package" in
            // PackageRequestCtorParamInit. AttributeProviderFactory puts off the reflection lookup
            // of the property until something asks for its attributes.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageRequest)obj).Package,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Package",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageRequest).GetProperty("Package", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            // Marked required, so deserializing a JSON object that lacks this property fails with
            // a JsonException instead of producing a PackageRequest with no package.
            properties[0].IsRequired = true;
            // Both nullability flags are false. When the serializer options ask for nullable
            // annotations to be respected, a null Package is rejected on write and a JSON null is
            // rejected on read.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // AllowUnsigned is a bool and carries no required or nullability flags, so a JSON
            // object without it hands the bool default, false, to its parameter slot.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageRequest)obj).AllowUnsigned,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AllowUnsigned",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageRequest).GetProperty("AllowUnsigned", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            return properties;
        }

        /// <summary>
        /// Writes a PackageRequest straight to the Utf8JsonWriter without walking the property
        /// metadata. For example, Package "x" with AllowUnsigned false produces one object holding
        /// a string member followed by a false member, in that order.
        /// </summary>
        private void PackageRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRa.Ipc.Messages.PackageRequest? value)
        {
            // A null message becomes a bare JSON null, not an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every write between here and WriteEndObject adds a name and value pair inside this
            // single object.
            writer.WriteStartObject();
            {
                // The getter is read once into a local, so the null test and the write below see
                // the same value.
                var __valuePackage = value.Package;
                // A null Package is left out of the output entirely instead of being written as a
                // JSON null, which leaves an object holding only the AllowUnsigned member.
                if (__valuePackage != null)
                {
                    writer.WriteString(PropName_package, __valuePackage);
                }
            }

            // The bool member is written unconditionally, so every serialized PackageRequest
            // carries it, false included.
            writer.WriteBoolean(PropName_allowUnsigned, value.AllowUnsigned);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the two values the PackageRequest creator receives. IsMemberInitializer marks
        /// them as object-initializer assignments to init-only properties, not real constructor
        /// arguments.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PackageRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Name binds the JSON property to this slot, and Position is its index in the
                // argument array given to the creator: Package arrives in slot 0 and AllowUnsigned
                // in slot 1, and neither is nullable.
                Name = "Package",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "AllowUnsigned",
                ParameterType = typeof(bool),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.PackageTunnel> PackageTunnel
        {
            // The first get asks Options for the contract, casts it to the typed form and stores
            // it in _PackageTunnel through ??=. Later gets return the stored instance without
            // another lookup. Concurrent first gets may each resolve, and the last assignment is
            // the one kept.
            get => _PackageTunnel ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.PackageTunnel>)Options.GetTypeInfo(typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel));
        }

        /// <summary>
        /// Builds the JsonTypeInfo for PackageTunnel from the given options, unless those options
        /// already carry a custom converter for the type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.PackageTunnel> Create_PackageTunnel(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options register a converter for PackageTunnel at runtime, that converter's
            // type info is used and none of the metadata below is built, so edits to it have no
            // effect in that case.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Ipc.Messages.PackageTunnel>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.PackageTunnel> jsonTypeInfo))
            {
                // Bundles how to create a PackageTunnel, how its properties and parameters look,
                // and how to write it quickly, for JsonMetadataServices to combine into one
                // contract. The property initializer captures the outer options and ignores its
                // own argument. The constructor attribute factory looks up a parameterless
                // instance constructor, public or not, by reflection.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Ipc.Messages.PackageTunnel>
                {
                    // No parameterless creator is given, so reading a PackageTunnel always goes
                    // through the argument-array creator below.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRa.Ipc.Messages.PackageTunnel
                    {
                        // Each args index must match the Position of the same name in
                        // PackageTunnelCtorParamInit. Slots 6 to 8 are unboxed to bool, so if slot
                        // 6 held a string the cast would throw InvalidCastException.
                        DisplayName = ((global::System.String)args[0]),
                        Id = ((global::System.String)args[1]),
                        PublicKey = ((global::System.String)args[2]),
                        Addresses = ((global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[3]),
                        Endpoint = ((global::System.String)args[4]),
                        AllowedIps = ((global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[5]),
                        HasPresharedKey = ((global::System.Boolean)args[6]),
                        Locked = ((global::System.Boolean)args[7]),
                        Connect = ((global::System.Boolean)args[8]),
                    },
                    PropertyMetadataInitializer = _ => PackageTunnelPropInit(options),
                    ConstructorParameterMetadataInitializer = PackageTunnelCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = PackageTunnelSerializeHandler,
                };

                // CreateObjectInfo merges the creator, the metadata initializers and the serialize
                // handler into the final contract for these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null here lets the options' own number handling apply. The members are
                // strings, string lists and bools, none of them numeric.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both paths, so a contract obtained from a runtime converter is also
            // recorded as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds nine property entries for PackageTunnel in the same order the serialize handler
        /// writes them: DisplayName, Id, PublicKey, Addresses, Endpoint, AllowedIps,
        /// HasPresharedKey, Locked, Connect.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PackageTunnelPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Size 9 matches indices 0 through 8 filled below and the nine parameter slots in
            // PackageTunnelCtorParamInit.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];
            // As with every entry here, the setter throws because the property is init-only.
            // Values reach a new PackageTunnel only through the creator's args array.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageTunnel)obj).DisplayName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            // DisplayName is the only required PackageTunnel property, so JSON missing it fails to
            // deserialize, while any of the other eight may be absent.
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Id sets no nullability flags, in line with its parameter slot being marked nullable,
            // so a null id is accepted even when nullable annotations are enforced.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageTunnel)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageTunnel)obj).PublicKey,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PublicKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel).GetProperty("PublicKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            // Addresses is typed as IReadOnlyList<string>. On write its elements go through
            // IReadOnlyListStringSerializeHandler instead of this entry's converter.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageTunnel)obj).Addresses,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Addresses",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel).GetProperty("Addresses", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            // Non-nullable but not required: when nullable annotations are enforced a JSON null
            // here is rejected, yet an object that omits Addresses entirely still deserializes.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageTunnel)obj).Endpoint,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Endpoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel).GetProperty("Endpoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            // AllowedIps mirrors Addresses, with the same list type and the same nullability flags
            // set just below.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageTunnel)obj).AllowedIps,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AllowedIps",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel).GetProperty("AllowedIps", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            // Same rule as Addresses: a null is rejected under enforced nullable annotations, but
            // a missing member is allowed.
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            // The three bool flags HasPresharedKey, Locked and Connect have no required or
            // nullability settings, so a missing flag reaches its parameter slot as false.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageTunnel)obj).HasPresharedKey,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasPresharedKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel).GetProperty("HasPresharedKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageTunnel)obj).Locked,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Locked",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel).GetProperty("Locked", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.PackageTunnel)obj).Connect,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Connect",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageTunnel).GetProperty("Connect", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            return properties;
        }

        /// <summary>
        /// Writes a PackageTunnel member by member. Reference-typed members are skipped when null,
        /// and the three bools are always written last.
        /// </summary>
        private void PackageTunnelSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRa.Ipc.Messages.PackageTunnel? value)
        {
            // A null tunnel is written as JSON null and nothing else.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            {
                var __valueDisplayName = value.DisplayName;
                // A null string is left out instead of being written as null, and Id, PublicKey
                // and Endpoint below follow the same pattern.
                if (__valueDisplayName != null)
                {
                    writer.WriteString(PropName_displayName, __valueDisplayName);
                }
            }

            {
                var __valueId = value.Id;
                if (__valueId != null)
                {
                    writer.WriteString(PropName_id, __valueId);
                }
            }

            {
                var __valuePublicKey = value.PublicKey;
                if (__valuePublicKey != null)
                {
                    writer.WriteString(PropName_publicKey, __valuePublicKey);
                }
            }

            {
                // Lists follow the same rule: a null Addresses list writes no member at all, while
                // an empty list still writes the name and is passed to the helper.
                var __valueAddresses = value.Addresses;
                if (__valueAddresses != null)
                {
                    writer.WritePropertyName(PropName_addresses);
                    // The name has to be written first because the helper writes only the list
                    // value into the member just opened.
                    IReadOnlyListStringSerializeHandler(writer, __valueAddresses);
                }
            }

            {
                var __valueEndpoint = value.Endpoint;
                // For example, a tunnel with Endpoint null and Addresses empty produces an object
                // with an Addresses member but no Endpoint member.
                if (__valueEndpoint != null)
                {
                    writer.WriteString(PropName_endpoint, __valueEndpoint);
                }
            }

            {
                var __valueAllowedIps = value.AllowedIps;
                // AllowedIps is handled exactly like Addresses and uses the same list helper.
                if (__valueAllowedIps != null)
                {
                    writer.WritePropertyName(PropName_allowedIps);
                    IReadOnlyListStringSerializeHandler(writer, __valueAllowedIps);
                }
            }

            // Bools are value types and cannot be null, so these three members appear in every
            // serialized tunnel, false values included.
            writer.WriteBoolean(PropName_hasPresharedKey, value.HasPresharedKey);
            writer.WriteBoolean(PropName_locked, value.Locked);
            writer.WriteBoolean(PropName_connect, value.Connect);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Nine parameter slots for the PackageTunnel creator. Each Position is the args index the
        /// creator lambda reads, so moving an entry without changing the matching cast in
        /// Create_PackageTunnel puts values in the wrong properties or makes an unboxing cast fail.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PackageTunnelCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // DisplayName, Addresses, AllowedIps and the three bools are non-nullable slots,
                // while Id, PublicKey and Endpoint accept null, matching the property flags set in
                // PackageTunnelPropInit.
                Name = "DisplayName",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "PublicKey",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Addresses",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Endpoint",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "AllowedIps",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "HasPresharedKey",
                ParameterType = typeof(bool),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Locked",
                ParameterType = typeof(bool),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Connect",
                ParameterType = typeof(bool),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.ProfileResult> ProfileResult
        {
            // Same lazy pattern as PackageTunnel: the contract is resolved through Options once,
            // cast to the typed form, then served from _ProfileResult.
            get => _ProfileResult ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.ProfileResult>)Options.GetTypeInfo(typeof(global::ZalvaRa.Ipc.Messages.ProfileResult));
        }
    }
}
