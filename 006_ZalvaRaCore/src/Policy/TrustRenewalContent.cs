namespace ZalvaRa.Core.Policy;

/// <summary>
/// The new trust anchor a renewal carries.
/// </summary>
/// <param name="Serial">The anchor's serial, higher than the one it replaces.</param>
/// <param name="Keys">The new P-256 public keys, each a base64 SubjectPublicKeyInfo.</param>
/// <param name="Replaces">The fingerprint of the anchor replaced, or <c>corrupt</c>.</param>
/// <param name="PolicyUrl">The address of the signed policy, if any.</param>
/// <param name="RequireSignature">Whether a local policy must be signed.</param>
public sealed record TrustRenewalContent(
    long Serial,
    IReadOnlyList<string> Keys,
    string Replaces,
    string? PolicyUrl,
    bool RequireSignature);
