namespace ZalvaRa.Core.Crypto;

/// <summary>
/// Holds a private key together with its public key.
/// </summary>
public sealed class TunnelKeyPair : IDisposable
{
    /// <summary>
    /// Initializes a key pair from independently owned keys.
    /// </summary>
    public TunnelKeyPair(TunnelKey privateKey, TunnelKey publicKey)
    {
        // The pair takes ownership of both keys without copying them, so the caller must not
        // dispose them separately.
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentNullException.ThrowIfNull(publicKey);
        PrivateKey = privateKey;
        PublicKey = publicKey;
    }

    /// <summary>
    /// Gets the private scalar.
    /// </summary>
    public TunnelKey PrivateKey { get; }

    /// <summary>
    /// Gets the public point.
    /// </summary>
    public TunnelKey PublicKey { get; }

    /// <summary>
    /// Returns a diagnostic value that keeps private key material hidden.
    /// </summary>
    public override string ToString() => "TunnelKeyPair { PrivateKey = ****, PublicKey = **** }";

    /// <summary>
    /// Overwrites the private key material owned by the pair.
    /// </summary>
    public void Dispose()
    {
        // The private key is disposed first, so its material is cleared even if disposing the
        // public key were to throw.
        PrivateKey.Dispose();
        PublicKey.Dispose();
    }
}
