using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalvaRa.Platform.Windows.Native;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>The Authenticode trust decision for one file.</summary>
/// <remarks>
/// <see cref="RevocationUnknown"/> and <see cref="UnsignedAccepted"/>
/// are surfaced rather than folded into a failure so log can distinguish
/// "signature is good but we could not tell you whether the cert had since been
/// revoked" from an outright refusal.
/// </remarks>
public sealed record AuthenticodeResult(
    AuthenticodeFailure Failure,
    string? Signer,
    DateTimeOffset? SigningTime,
    bool RevocationUnknown,
    bool UnsignedAccepted,
    string? Detail)
{
    /// <summary>
    /// Any failure other than None means untrusted, whatever the revocation or unsigned flags say;
    /// those flags only qualify a trusted result.
    /// </summary>
    public bool IsTrusted => Failure == AuthenticodeFailure.None;

    /// <summary>
    /// A refusal never carries a signing time or the revocation and unsigned flags; the signer may
    /// still be given when it was read before the refusal.
    /// </summary>
    public static AuthenticodeResult Refused(AuthenticodeFailure failure, string detail, string? signer = null) =>
        new(failure, signer, null, false, false, detail);
}

public sealed record CodeSigningPublisher(
    string Name,
    string Subject,
    IReadOnlyList<string> IssuerKeySha256)
{
    public IReadOnlyList<string> ChainKeySha256 { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RootKeySha256 { get; init; }  = Array.Empty<string>();
    public IReadOnlyList<string> RequiredEku   { get; init; }  = Array.Empty<string>();

    /// <summary>
    /// True when any one pin list is non-empty; an empty issuer list alone does not disable pinning
    /// if chain or root keys are set.
    /// </summary>
    public bool PinsAKey =>
        IssuerKeySha256.Count > 0 ||
        ChainKeySha256.Count > 0 ||
        RootKeySha256.Count > 0;
}
