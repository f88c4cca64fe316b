using System.Text.Json.Serialization;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Cli.Output.Json;

// PropertyNamingPolicy = CamelCase is load-bearing: the output DTOs carry no
// [JsonPropertyName] attributes, so this policy alone produces the camelCase
// property names of the JSON output contract.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[JsonSerializable(typeof(StatusOutput))]
[JsonSerializable(typeof(TunnelListOutput))]
[JsonSerializable(typeof(TunnelSavedOutput))]
[JsonSerializable(typeof(TunnelRemovedOutput))]
[JsonSerializable(typeof(ErrorOutput))]
[JsonSerializable(typeof(PackageReport))]
[JsonSerializable(typeof(KeyGeneratedOutput))]
[JsonSerializable(typeof(SignedOutput))]
[JsonSerializable(typeof(InstallKeyOutput))]
[JsonSerializable(typeof(SupportContactOutput))]
[JsonSerializable(typeof(VerifyOutput))]
[JsonSerializable(typeof(UpdateStatus))]
[JsonSerializable(typeof(UpdateKeyGeneratedOutput))]
[JsonSerializable(typeof(UpdateKeysCheckedOutput))]
[JsonSerializable(typeof(ManifestSignedOutput))]
[JsonSerializable(typeof(MsiVerificationOutput))]
[JsonSerializable(typeof(ProfileResult))]
[JsonSerializable(typeof(DiagnosticsReceipt))]
internal sealed partial class CliJsonContext : JsonSerializerContext
{
}
