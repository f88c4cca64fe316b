namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// One compiled-in signing public key. NOT SECRET — pin material ships in the binary.
/// A retired key stays in the set but is no longer active for new trust.
/// </summary>
public sealed record PinnedSigningKey(
    string KeyId,
    string PublicKey,
    DateTimeOffset? NotAfter,
    bool Retired = false)
{
    /// <summary>Still usable for NEW trust: not retired, and inside its expiry when it has one.</summary>
    public bool IsActiveAt(DateTimeOffset instant)
        => !Retired && (NotAfter is null || instant < NotAfter);
}
