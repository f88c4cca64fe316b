using System.Security.Cryptography;

namespace ZalvaRa.Core.Crypto.Jose;

/// <summary>
/// KeyId is the RFC 7638 thumbprint of the public key, so the same key always gets the same id.
/// </summary>
public sealed record P256KeyMaterial(string PrivateKeyPem, string PublicKeyBase64, string KeyId)
{
    /// <summary>
    /// Generates a new P-256 keypair using the platform CSPRNG and returns
    /// its PKCS#8 private key PEM alongside the SPKI public key base64.
    /// </summary>
    public static P256KeyMaterial Generate()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new P256KeyMaterial(
            PrivateKeyPem: key.ExportPkcs8PrivateKeyPem(),
            PublicKeyBase64: Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            KeyId: JwkThumbprint.Of(key));
    }

    /// <summary>
    /// Parses an unencrypted PKCS#8 PEM key and refuses anything but P-256.
    /// The key is disposed before it throws, so an unusable key does not
    /// remain resident until the collector finds it.
    /// </summary>
    public static ECDsa LoadSigningKey(ReadOnlySpan<char> pem)
    {
        // Created before the import so the catch below can dispose it on any failure.
        ECDsa key = ECDsa.Create();
        try
        {
            key.ImportFromPem(pem);
            // A 256-bit size alone would allow other 256-bit curves such as brainpoolP256r1, so
            // the curve OID is compared as well. An explicit curve has no OID and is refused.
            if (key.KeySize != 256 ||
                key.ExportParameters(false).Curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            {
                throw new CryptographicException("The signing key is not a P-256 key.");
            }
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Whether <paramref name="pem"/> carries an encrypted private key
    /// rather than an unencrypted one.
    /// </summary>
    public static bool IsEncryptedPem(ReadOnlySpan<char> pem) =>
        PemEncoding.TryFind(pem, out PemFields fields) &&
        pem[fields.Label].SequenceEqual("ENCRYPTED PRIVATE KEY".AsSpan());

    /// <summary>
    /// Parses an encrypted PKCS#8 PEM key under <paramref name="password"/>
    /// and refuses anything but P-256.
    /// </summary>
    /// <remarks>
    /// An unbounded iteration count turns a wrong password and a corrupt file
    /// into minutes of CPU, so a key that asks for more than a
    /// legitimate generator would is refused from its few bytes of DER
    /// before anything derives from the password.
    /// </remarks>
    public static ECDsa LoadSigningKey(ReadOnlySpan<char> pem, ReadOnlySpan<char> password)
    {
        // Must run before ImportFromEncryptedPem, which derives from the password at whatever cost
        // the file asks for.
        EncryptedKeyInspector.EnsureAcceptableCost(pem);
        // Created only after the cost check, so a refused file allocates no key.
        ECDsa key = ECDsa.Create();
        try
        {
            key.ImportFromEncryptedPem(pem, password);
            if (key.KeySize != 256 ||
                key.ExportParameters(false).Curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            {
                throw new CryptographicException("The signing key is not a P-256 key.");
            }
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// What the key is encrypted with when it is written out.
    /// </summary>
    /// <remarks>
    /// AES-256-CBC under PBKDF2-HMAC-SHA256 with 600,000 iterations.
    /// </remarks>
    public static PbeParameters EncryptionParameters { get; } =
        new(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 600_000);

    /// <summary>
    /// The key as PKCS#8 under <paramref name="password"/>.
    /// </summary>
    public static string ExportEncryptedPem(ECDsa key, ReadOnlySpan<char> password)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Always uses EncryptionParameters, so exported keys stay within
        // EncryptedKeyInspector.MaxIterations.
        return key.ExportEncryptedPkcs8PrivateKeyPem(password, EncryptionParameters);
    }

    /// <summary>
    /// Omits <see cref="PrivateKeyPem"/> so an accidental log line or
    /// interpolated string cannot expose key material.
    /// </summary>
    public override string ToString() => $"P256KeyMaterial {{ KeyId = {KeyId}, PrivateKeyPem = **** }}";
}
