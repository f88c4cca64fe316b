/*
 * Declares a System.Text.Json serializer context for the CLI's JSON output. The options attribute
 * sets one naming, indentation and null-handling policy for every listed type. Each
 * JsonSerializable attribute adds generated metadata for one type to the partial class, so
 * serializing through this context avoids runtime reflection.
 */
namespace ZalvaRa.Cli.Output.Json
{
    // CamelCase turns a property such as ErrorCode into "errorCode". WriteIndented produces
    // multi-line, human-readable JSON. Ignore condition Never writes null and default-valued
    // properties too, for example "message": null, so consumers always see every key.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.ErrorOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.InstallKeyOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.KeyGeneratedOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.ManifestSignedOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.MsiVerificationOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.SignedOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.StatusOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.SupportContactOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.TunnelListOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.TunnelRemovedOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.TunnelSavedOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.UpdateKeyGeneratedOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.UpdateKeysCheckedOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Cli.Output.Json.VerifyOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Ipc.Messages.PackageReport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Ipc.Messages.ProfileResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZalvaRa.Ipc.Messages.UpdateStatus))]
    internal sealed partial class CliJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
