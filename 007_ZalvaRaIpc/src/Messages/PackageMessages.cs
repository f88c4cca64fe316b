using System;
using System.Collections.Generic;

namespace ZalvaRa.Ipc.Messages;

// The JSON of (a copy of) a package file the user explicitly
// imports through the client.
public sealed class PackageRequest
{
    /// <summary>
    /// The raw package JSON travels in full to the service; only ToString masks it, so logging this
    /// property directly would expose any key material.
    /// </summary>
    public required string Package { get; init; }

    // Accepts an unsigned package. Off by default.
    public bool AllowUnsigned { get; init; }

    // The package may carry key material; keep it out of logs.
    public override string ToString() =>
        $"PackageRequest {{ Package = ****, AllowUnsigned = {AllowUnsigned} }}";
}

/// <summary>
/// Carries no private or preshared key, only a flag for the preshared one, so a report can be shown
/// or logged as is.
/// </summary>
public sealed record PackageTunnel
{
    public required string DisplayName { get; init; }
    public string? Id { get; init; }
    public string? PublicKey { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so a tunnel without addresses still deserializes to an
    /// iterable list.
    /// </summary>
    public IReadOnlyList<string> Addresses { get; init; } = Array.Empty<string>();
    public string? Endpoint { get; init; }
    public IReadOnlyList<string> AllowedIps { get; init; } = Array.Empty<string>();

    /// <summary>Whether a preshared key is configured, without exposing it.</summary>
    public bool HasPresharedKey { get; init; }

    /// <summary>Whether the tunnel is locked by the provider.</summary>
    public bool Locked { get; init; }

    /// <summary>Whether the profile asks to have the tunnel brought up.</summary>
    public bool Connect { get; init; }
}

/// <summary>
/// Built from a package and sent back to the client to describe its contents.
/// </summary>
public sealed record PackageReport
{
    public long Serial { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>
    /// Empty string, not null, when the package names no issuer or token.
    /// </summary>
    public string Issuer { get; init; } = "";
    public string TokenId { get; init; } = "";

    /// <summary>
    /// False for an unsigned (file-import-only) package.
    /// </summary>
    public bool IsSigned { get; init; }

    /// <summary>
    /// Null when the package is not signed.
    /// </summary>
    public string? SignerKeyId { get; init; }

    /// <summary>
    /// The package's <c>rules</c>, by name.
    /// </summary>
    public IReadOnlyDictionary<string, string> Rules { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Names of the tunnels declared locked.
    /// </summary>
    public IReadOnlyList<string> LockedTunnels { get; init; } = Array.Empty<string>();

    public IReadOnlyList<PackageTunnel> Tunnels { get; init; } = Array.Empty<PackageTunnel>();

    /// <summary>
    /// Whether any bundled/offline package has been installed.
    /// </summary>
    public bool Installed { get; init; }
}
