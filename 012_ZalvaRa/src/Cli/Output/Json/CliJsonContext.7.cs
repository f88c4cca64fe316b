using System.Text.Json.Serialization;

namespace ZalvaRa.Cli.Output.Json;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[JsonSerializable(typeof(StatusOutput))]
[JsonSerializable(typeof(TunnelListOutput))]
[JsonSerializable(typeof(TunnelSavedOutput))]
[JsonSerializable(typeof(TunnelRemovedOutput))]
[JsonSerializable(typeof(ErrorOutput))]
[JsonSerializable(typeof(ZalvaRa.Ipc.Messages.PackageReport))]
[JsonSerializable(typeof(KeyGeneratedOutput))]
[JsonSerializable(typeof(SignedOutput))]
[JsonSerializable(typeof(InstallKeyOutput))]
[JsonSerializable(typeof(SupportContactOutput))]
[JsonSerializable(typeof(VerifyOutput))]
[JsonSerializable(typeof(ZalvaRa.Ipc.Messages.UpdateStatus))]
[JsonSerializable(typeof(UpdateKeyGeneratedOutput))]
[JsonSerializable(typeof(UpdateKeysCheckedOutput))]
[JsonSerializable(typeof(ManifestSignedOutput))]
[JsonSerializable(typeof(MsiVerificationOutput))]
[JsonSerializable(typeof(ZalvaRa.Ipc.Messages.ProfileResult))]
[JsonSerializable(typeof(ZalvaRa.Ipc.Messages.DiagnosticsReceipt))]
internal sealed partial class CliJsonContext : JsonSerializerContext
{
}
