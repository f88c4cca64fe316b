/*
 * Three immutable records hold result data as init-only properties, with no logic of their own;
 * every `required` member must be set in the object initializer when an instance is created, or
 * the code does not compile.
 */
namespace ZalvaRa.Cli.Output.Json;

internal sealed record SignedOutput
{
    public required string File { get; init; }

    public required string KeyId { get; init; }

    public required long Serial { get; init; }

    /// <summary>
    /// `required` on a nullable type means the caller must assign it explicitly, but null is an
    /// allowed value.
    /// </summary>
    public required DateTimeOffset? ExpiresAt { get; init; }

    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>
    /// Not required, so this stays null whenever the initializer omits it.
    /// </summary>
    public string? Replaces { get; init; }

    public string? PublishedFileName { get; init; }
}

internal sealed record PeerOutput
{
    public required string PublicKey { get; init; }

    public required bool HasPresharedKey { get; init; }

    /// <summary>
    /// Like `FallbackPort` and `PersistentKeepalive`, it must be assigned but may be null.
    /// </summary>
    public required string? Endpoint { get; init; }

    public required int? FallbackPort { get; init; }

    public required IReadOnlyList<string> AllowedIps { get; init; }

    public required int? PersistentKeepalive { get; init; }
}

internal sealed record MsiVerificationOutput
{
    public required string File { get; init; }

    public required bool Trusted { get; init; }

    /// <summary>
    /// Non-nullable and required, so a value must be supplied even when `Trusted` is true.
    /// </summary>
    public required string Failure { get; init; }

    public required string Detail { get; init; }

    public required string Signer { get; init; }

    public required DateTimeOffset? SigningTime { get; init; }

    public required bool RevocationUnknown { get; init; }

    public required string ProductVersion { get; init; }

    public required string UpgradeCode { get; init; }

    public required string Sha256 { get; init; }

    public required long SizeBytes { get; init; }
}
