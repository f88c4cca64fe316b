namespace ZalvaRa.Core.Policy;

/// <summary>
/// The stored trust anchor of the policy (<c>policy\trust.json</c>), as the service writes it
/// and <see cref="PolicyTrustSettings"/> are read from.
/// </summary>
public sealed record PolicyTrustDocument
{
    /// <summary>The pinned P-256 keys, each a base64 SubjectPublicKeyInfo.</summary>
    public IReadOnlyList<string> Keys { get; init; } = Array.Empty<string>();

    public bool RequireSignature { get; init; }

    public string? PolicyUrl { get; init; }

    /// <summary>The serial of the renewal that set this anchor; <c>null</c> for the first one.</summary>
    public long? Serial { get; init; }
}
