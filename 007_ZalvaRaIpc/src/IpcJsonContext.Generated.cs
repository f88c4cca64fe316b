/*
 * Supplies System.Text.Json metadata for the ServiceState message. Create_ServiceState first
 * checks whether the options carry a runtime custom converter for ServiceState and, if so, uses
 * that. Otherwise it builds object metadata that gathers deserialized values into a positional
 * argument array, constructs ServiceState from it, and writes through
 * ServiceStateSerializeHandler. Either way, the result is tagged with this context as its
 * originating resolver.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using ZalvaRa.Ipc;
using ZalvaRa.Ipc.Messages;

#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8526 // Switch expression does not handle some values of its input type

namespace ZalvaRa.Ipc
{
    public sealed partial class IpcJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::ZalvaRa.Ipc.Messages.ServiceState> Create_ServiceState(JsonSerializerOptions options)
        {
            // When a converter for ServiceState is registered in the options, its type info is
            // returned as is and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Ipc.Messages.ServiceState>(options, out JsonTypeInfo<global::ZalvaRa.Ipc.Messages.ServiceState> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ZalvaRa.Ipc.Messages.ServiceState>
                {
                    // With no parameterless creator, deserialization always goes through the
                    // argument-array creator below.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRa.Ipc.Messages.ServiceState()
                    {
                        // Each slot index must match the position of the corresponding entry from
                        // ServiceStateCtorParamInit, or values land in the wrong property. For
                        // example, the fourth collected value, args[3], becomes ConnectedSince as
                        // a nullable DateTimeOffset, and args[27] becomes Device.
                        Status = (string)args[0],
                        ActiveTunnel = (string)args[1],
                        ActiveTunnelDisplayName = (string)args[2],
                        ConnectedSince = (global::System.DateTimeOffset?)args[3],
                        LastHandshake = (global::System.DateTimeOffset?)args[4],
                        ReceivedBytes = (long)args[5],
                        SentBytes = (long)args[6],
                        ErrorCode = (string)args[7],
                        ManualTunnelsAllowed = (bool)args[8],
                        CanConnect = (bool)args[9],
                        CanDisconnect = (bool)args[10],
                        CanManageTunnels = (bool)args[11],
                        CanAddTunnels = (bool)args[12],
                        CanEditTunnels = (bool)args[13],
                        CanDeleteTunnels = (bool)args[14],
                        CanImportTunnels = (bool)args[15],
                        CanViewDetails = (bool)args[16],
                        OperationsManagedByPolicy = (IReadOnlyList<string>)args[17],
                        PolicySource = (string)args[18],
                        PolicyErrorCode = (string)args[19],
                        PolicyRefreshedAt = (global::System.DateTimeOffset?)args[20],
                        PolicyRefreshFailed = (bool)args[21],
                        Update = (global::ZalvaRa.Ipc.Messages.UpdateStatus)args[22],
                        HasProfileKey = (bool)args[23],
                        CanUpdateProfile = (bool)args[24],
                        HasDeviceToken = (bool)args[25],
                        CanImportInstallKey = (bool)args[26],
                        Device = (global::ZalvaRa.Ipc.Messages.DeviceStatus)args[27],
                        CanSendDiagnostics = (bool)args[28]
                    },
                    PropertyMetadataInitializer = _ => ServiceStatePropInit(options),
                    ConstructorParameterMetadataInitializer = ServiceStateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.ServiceState).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ServiceStateSerializeHandler
                };

                // Assembles the type info from the creator, the initializers and the serialize
                // handler set above.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling sets no type-level number handling for ServiceState.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths, so even converter-backed type info reports this context as its
            // source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
