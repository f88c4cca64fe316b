/*
 * Describes to System.Text.Json how to read and write two IPC message types, MachineSettings and
 * PackageReport, as part of the IpcJsonContext partial class. For MachineSettings it supplies
 * per-property descriptors and a writer that emits the JSON object directly. It also supplies a
 * parameter list that tells the serializer how to fill the init-only properties when it builds a
 * new instance. For PackageReport it exposes a cached type-info property and the factory that
 * assembles its object metadata from a creator delegate, property and parameter initializers and a
 * serialize handler. Property slots, parameter positions and creator argument indices are matched
 * by position, so they must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Ipc
{
    public sealed partial class IpcJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds one JsonPropertyInfo per MachineSettings property, in the same order as the
        /// Position values in MachineSettingsCtorParamInit. Each block fills a
        /// JsonPropertyInfoValues record and converts it using the given options, so converters and
        /// settings from those options apply.
        /// </summary>
        private static JsonPropertyInfo[] MachineSettingsPropInit(JsonSerializerOptions options)
        {
            // There are seven slots, one per property. Adding a property to MachineSettings means
            // growing this array, adding a block here and adding a parameter entry with the next
            // position.
            var properties = new JsonPropertyInfo[7];

            {
                // Converter is null, so the bool converter resolved from the options is used. The
                // getter casts the boxed instance back to MachineSettings, which holds only while
                // this metadata is used with that type.
                var info = new JsonPropertyInfoValues<bool>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.MachineSettings),
                    Converter = null,
                    Getter = static obj => ((global::ZalvaRa.Ipc.Messages.MachineSettings)obj).AutoConnect,
                    Setter = static (obj, value) => 
                    { 
                        // The property is init-only, so it cannot be assigned after construction.
                        // On deserialization its value is passed through the parameter list and
                        // applied in the object initializer instead, and reaching this setter
                        // raises InvalidOperationException.
                        throw new  InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                         },
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "AutoConnect",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.MachineSettings).GetProperty("AutoConnect", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<Type>(), null),
                };

                // Slot 0 pairs with parameter position 0. The AttributeProviderFactory above runs
                // only when attributes are requested, and then looks the property up by name and
                // exact type through reflection.
                properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }

            {
                var info = new JsonPropertyInfoValues<bool>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.MachineSettings),
                    Converter = null,
                    Getter = static obj => ((global::ZalvaRa.Ipc.Messages.MachineSettings)obj).AutoConnectLocked,
                    Setter = static (obj, value) => 
                    { 
                        throw new  InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                         },
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "AutoConnectLocked",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.MachineSettings).GetProperty("AutoConnectLocked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<Type>(), null),
                };

                // Slot 1 of 7, paired with parameter position 1.
                properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }

            {
                var info = new JsonPropertyInfoValues<bool>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.MachineSettings),
                    Converter = null,
                    Getter = static obj => ((global::ZalvaRa.Ipc.Messages.MachineSettings)obj).StartWithWindows,
                    Setter = static (obj, value) => 
                    { 
                        throw new  InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                         },
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "StartWithWindows",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.MachineSettings).GetProperty("StartWithWindows", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<Type>(), null),
                };

                // Slot 2, paired with parameter position 2.
                properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }

            {
                var info = new JsonPropertyInfoValues<bool>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.MachineSettings),
                    Converter = null,
                    Getter = static obj => ((global::ZalvaRa.Ipc.Messages.MachineSettings)obj).StartWithWindowsLocked,
                    Setter = static (obj, value) => 
                    { 
                        throw new  InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                         },
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "StartWithWindowsLocked",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.MachineSettings).GetProperty("StartWithWindowsLocked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<Type>(), null),
                };

                // Slot 3, paired with parameter position 3.
                properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }

            {
                // A string property which, unlike the bools, may be null; the parameter entry at
                // position 4 records this with IsNullable set to true.
                var info = new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.MachineSettings),
                    Converter = null,
                    Getter = static obj => ((global::ZalvaRa.Ipc.Messages.MachineSettings)obj).LastTunnelId,
                    Setter = static (obj, value) => 
                    { 
                        // The same init-only rule applies: the value is assigned only through the
                        // object initializer when the instance is created.
                        throw new  InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                         },
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "LastTunnelId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.MachineSettings).GetProperty("LastTunnelId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
                };

                // Slot 4, paired with parameter position 4.
                properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }

            {
                // The second nullable string, described the same way as LastTunnelId.
                var info = new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.MachineSettings),
                    Converter = null,
                    Getter = static obj => ((global::ZalvaRa.Ipc.Messages.MachineSettings)obj).LastTunnelName,
                    Setter = static (obj, value) => 
                    { 
                        throw new  InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                         },
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "LastTunnelName",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.MachineSettings).GetProperty("LastTunnelName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
                };

                // Slot 5, paired with parameter position 5.
                properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }

            {
                var info = new JsonPropertyInfoValues<bool>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.MachineSettings),
                    Converter = null,
                    Getter = static obj => ((global::ZalvaRa.Ipc.Messages.MachineSettings)obj).CanChange,
                    Setter = static (obj, value) => 
                    { 
                        throw new  InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                         },
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "CanChange",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.MachineSettings).GetProperty("CanChange", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<Type>(), null),
                };

                // CanChange comes last here, in the parameter list and in the writer, so it takes
                // slot 6.
                properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }

            // The serializer reads this array when it initializes property metadata for
            // MachineSettings.
            return properties;
        }

        /// <summary>
        /// Writes a MachineSettings straight to the writer without using the per-property
        /// descriptors. The member names come from the PropName_ fields, so renaming a property
        /// means updating the matching field as well.
        /// </summary>
        private void MachineSettingsSerializeHandler(Utf8JsonWriter writer, global::ZalvaRa.Ipc.Messages.MachineSettings? value)
        {
            // A null instance is written as a JSON null literal rather than as an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // The bools are always written, but the two strings are written only when non-null.
            // For example, a value with LastTunnelId null and LastTunnelName "home" produces six
            // members: the four flags, the LastTunnelName entry, then CanChange.
            writer.WriteStartObject();
            writer.WriteBoolean(PropName_autoConnect, value.AutoConnect);
            writer.WriteBoolean(PropName_autoConnectLocked, value.AutoConnectLocked);
            writer.WriteBoolean(PropName_startWithWindows, value.StartWithWindows);
            writer.WriteBoolean(PropName_startWithWindowsLocked, value.StartWithWindowsLocked);
            // The getter is read once into a local, so the null check and the write see the same
            // value.
            var __value_LastTunnelId = value.LastTunnelId;
            // A null string is left out entirely rather than written as JSON null, so readers of
            // the output see the member as absent.
            if (__value_LastTunnelId != null)
            {
                writer.WriteString(PropName_lastTunnelId, __value_LastTunnelId);
            }

            var __value_LastTunnelName = value.LastTunnelName;
            if (__value_LastTunnelName != null)
            {
                writer.WriteString(PropName_lastTunnelName, __value_LastTunnelName);
            }

            // CanChange is the last member. WriteEndObject below closes the object opened by
            // WriteStartObject, and the two calls must stay paired.
            writer.WriteBoolean(PropName_canChange, value.CanChange);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the values the serializer collects before creating a MachineSettings. Position is
        /// the index into the argument array passed to the creator. IsMemberInitializer true marks
        /// each entry as an init property set in an object initializer rather than a real
        /// constructor argument.
        /// </summary>
        private static JsonParameterInfoValues[] MachineSettingsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Names are matched against the property metadata. IsNullable is false for the
                // five bool entries and true only for the two strings at positions 4 and 5.
                Name = "AutoConnect",
                ParameterType = typeof(bool),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "AutoConnectLocked",
                ParameterType = typeof(bool),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "StartWithWindows",
                ParameterType = typeof(bool),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "StartWithWindowsLocked",
                ParameterType = typeof(bool),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "LastTunnelId",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "LastTunnelName",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "CanChange",
                ParameterType = typeof(bool),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract for the <see cref="global::ZalvaRa.Ipc.Messages.PackageReport"/> type.
        /// </summary>
        public JsonTypeInfo<global::ZalvaRa.Ipc.Messages.PackageReport> PackageReport
        {
            // On first access this asks the options for the PackageReport metadata, casts it to
            // the typed form and stores it in _PackageReport; later accesses return the stored
            // instance. If the options resolve metadata of a different generic type, the cast
            // throws InvalidCastException.
            get => _PackageReport ??= (JsonTypeInfo<global::ZalvaRa.Ipc.Messages.PackageReport>)Options.GetTypeInfo(typeof(global::ZalvaRa.Ipc.Messages.PackageReport));
        }

        /// <summary>
        /// Produces PackageReport metadata for the given options. A converter that the options
        /// carry for this type at run time takes precedence over the object description built here.
        /// </summary>
        private JsonTypeInfo<global::ZalvaRa.Ipc.Messages.PackageReport> Create_PackageReport(JsonSerializerOptions options)
        {
            // When the options supply a custom converter for PackageReport, the returned info
            // wraps that converter and the object description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Ipc.Messages.PackageReport>(options, out JsonTypeInfo<global::ZalvaRa.Ipc.Messages.PackageReport> jsonTypeInfo))
            {
                // Gathers the creation, property, parameter and write delegates. The property
                // initializer discards its argument and uses the options captured from this call.
                var objectInfo = new JsonObjectInfoValues<global::ZalvaRa.Ipc.Messages.PackageReport>
                {
                    // ObjectCreator is null, so there is no parameterless creation path. Instances
                    // come only from the creator below, which receives the collected values as an
                    // argument array.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRa.Ipc.Messages.PackageReport()
                    {
                        // Each args index must match the parameter positions from
                        // PackageReportCtorParamInit. The casts are unboxing or reference casts,
                        // so a slot holding a value of another type throws InvalidCastException.
                        // ExpiresAt and SignerKeyId are cast to nullable types.
                        Serial = (long)args[0],
                        IssuedAt = (global::System.DateTimeOffset)args[1],
                        ExpiresAt = (global::System.DateTimeOffset?)args[2],
                        Issuer = (string)args[3],
                        TokenId = (string)args[4],
                        IsSigned = (bool)args[5],
                        SignerKeyId = (string?)args[6],
                        Rules = (global::System.Collections.Generic.IReadOnlyDictionary<string, string>)args[7],
                        LockedTunnels = (global::System.Collections.Generic.IReadOnlyList<string>)args[8],
                        Tunnels = (global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.PackageTunnel>)args[9],
                        Installed = (bool)args[10],
                    },
                    PropertyMetadataInitializer = _ => IpcJsonContext.PackageReportPropInit(options),
                    ConstructorParameterMetadataInitializer = IpcJsonContext.PackageReportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.PackageReport).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, global::System.Array.Empty<Type>(), null),
                    SerializeHandler = PackageReportSerializeHandler
                };

                // Combines the record with the options to produce the typed JsonTypeInfo.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ZalvaRa.Ipc.Messages.PackageReport>(options, objectInfo);
                // Null sets no number-handling override for this type, leaving it to the options.
                jsonTypeInfo.NumberHandling = null;
            }
            // This is set on both branches, including when the info wraps a runtime converter, and
            // marks this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
