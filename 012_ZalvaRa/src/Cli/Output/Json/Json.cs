#pragma warning disable CA1812

namespace ZalvaRa.Cli.Output.Json;

internal sealed record KeyGeneratedOutput
{
    public required string KeyId { get; init; }
    public required string PublicKey { get; init; }
    public required string PrivateKeyFile { get; init; }
    public required string PublicKeyFile { get; init; }
}

internal sealed record ManifestSignedOutput
{
    public required string File { get; init; }
    public required string KeyId { get; init; }
    public required string Version { get; init; }
    public required string Channel { get; init; }
    public required string Arch { get; init; }
    public required string Url { get; init; }
    public required string Sha256 { get; init; }
    public required long SizeBytes { get; init; }
    public required bool Mandatory { get; init; }
    /// <summary>
    /// Required yet nullable, so callers must assign it explicitly, even when the value is null.
    /// </summary>
    public required string? MinimumVersion { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}

internal sealed record InstallKeyOutput
{
    public required string Key { get; init; }
    public required string KeyFile { get; init; }
    public required string Locator { get; init; }
    public required string FileName { get; init; }
    public required string Address { get; init; }
}

internal sealed record ErrorOutput
{
    public required ErrorDetailOutput Error { get; init; }
}

internal sealed record ErrorDetailOutput
{
    public required string Code { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Callers must set this explicitly, and null is accepted as well as a list.
    /// </summary>
    public required IReadOnlyList<IssueOutput>? Issues { get; init; }
}

internal sealed record IssueOutput
{
    public required string? Field { get; init; }
    public required string? Option { get; init; }
    public required string Code { get; init; }
    public required string Message { get; init; }
    public required int? Line { get; init; }
}
