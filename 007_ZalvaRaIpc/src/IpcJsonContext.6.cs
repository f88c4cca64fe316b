using System.Text.Json.Serialization;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Ipc;

/// <summary>
/// Source-generated, reflection-free JSON context for all IPC message types.
/// </summary>
[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	RespectNullableAnnotations = true,
	RespectRequiredConstructorParameters = true,
	NumberHandling = JsonNumberHandling.Strict,
	ReadCommentHandling = JsonCommentHandling.Disallow,
	AllowTrailingCommas = false,
	MaxDepth = 16)]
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
