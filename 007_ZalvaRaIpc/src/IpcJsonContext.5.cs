using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Ipc;

/// <summary>
/// Shared source-generated JSON context for IPC contracts.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    AllowTrailingCommas = false,
    ReadCommentHandling = JsonCommentHandling.Disallow,
    MaxDepth = 16
)]
[JsonSerializable(typeof(TunnelIdRequest))]
[JsonSerializable(typeof(ImportTunnelRequest))]
[JsonSerializable(typeof(SaveTunnelRequest))]
[JsonSerializable(typeof(TunnelDetails))]
[JsonSerializable(typeof(TunnelList))]
[JsonSerializable(typeof(ServiceState))]
[JsonSerializable(typeof(IpcError))]
[JsonSerializable(typeof(PackageRequest))]
[JsonSerializable(typeof(PackageReport))]
[JsonSerializable(typeof(UpdateStatus))]
[JsonSerializable(typeof(InstallKeyRequest))]
[JsonSerializable(typeof(ProfileResult))]
[JsonSerializable(typeof(ApplyProfileUpdateRequest))]
[JsonSerializable(typeof(DiagnosticsRequest))]
[JsonSerializable(typeof(DiagnosticsReceipt))]
[JsonSerializable(typeof(SessionList))]
[JsonSerializable(typeof(EventListRequest))]
[JsonSerializable(typeof(EventList))]
[JsonSerializable(typeof(JournalEvent))]
[JsonSerializable(typeof(MachineSettings))]
[JsonSerializable(typeof(SaveSettingsRequest))]
public sealed partial class IpcJsonContext : JsonSerializerContext;
