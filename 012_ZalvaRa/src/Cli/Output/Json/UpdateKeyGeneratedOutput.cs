/*
 * Immutable record of five required strings; an object initializer must set every one, and none
 * can change afterwards.
 */
namespace ZalvaRa.Cli.Output.Json;

internal sealed record UpdateKeyGeneratedOutput
{
    public required string KeyId { get; init; }
    public required string PublicKey { get; init; }
    public required string Ed25519PrivateKeyFile { get; init; }
    public required string MlDsaPrivateKeyFile { get; init; }
    public required string PublicKeyFile { get; init; }
}
