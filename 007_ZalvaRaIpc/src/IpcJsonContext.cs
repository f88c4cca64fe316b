using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvaRa;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Ipc;

// System.Text.Json source generation for all IPC message types.
// AOT-safe: Helper and UI processes avoid reflection-based serialization.
[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	RespectNullableAnnotations = true,
	RespectRequiredConstructorParameters = true,
	NumberHandling = JsonNumberHandling.Strict,
	ReadCommentHandling = JsonCommentHandling.Disallow,
	AllowTrailingCommas = false,
	MaxDepth = 16)]
// NumberHandling = Strict: "Limit": "abc" on a long field is a decode error,
// not zero — a malformed request must not silently become valid config.
// ReadCommentHandling = Disallow: JSON must have exactly one parseable
// spelling; tolerating comments would let two byte sequences carry the
// same message.
// AllowTrailingCommas = false: same one-spelling property — '{...},' and
// '{...}' would otherwise parse to the same message through different bytes.
// MaxDepth = 16: caps nesting of untrusted input well below the default of 64.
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
public sealed partial class IpcJsonContext : JsonSerializerContext
{
}
