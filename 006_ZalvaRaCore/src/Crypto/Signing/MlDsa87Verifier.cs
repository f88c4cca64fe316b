/*
 * Verifies ML-DSA-87 signatures against a public key held in a fixed-shape SubjectPublicKeyInfo,
 * and builds that structure from a raw key. Both directions share one 22-byte prefix.
 * EncodeSubjectPublicKeyInfo prepends it, IsSubjectPublicKeyInfo checks the total length and the
 * prefix, and Verify strips the prefix to pass the raw key to BouncyCastle.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// Verifies ML-DSA-87 signatures.
/// </summary>
public static class MlDsa87Verifier
{
    public const int PublicKeyLength = 2592;
    public const int SignatureLength = 4627;

    /// <summary>
    /// DER-encoded SubjectPublicKeyInfo consisting of the fixed prefix followed by the raw public key.
    /// </summary>
    public const int SubjectPublicKeyInfoLength = 2614;

    /// <summary>
    /// Dotted-decimal object identifier of the ML-DSA-87 algorithm.
    /// </summary>
    public const string ObjectIdentifier = "2.16.840.1.101.3.4.3.19";

    /// <summary>
    /// The prefix has 22 bytes, and adding the 2592-byte key gives the 2614 of
    /// SubjectPublicKeyInfoLength. Any encoding that differs in these bytes or in length is
    /// refused.
    /// </summary>
    private static ReadOnlySpan<byte> SubjectPublicKeyInfoPrefix =>
    [
        0x30, 0x82, 0x0a, 0x32,
        0x30, 0x0b, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x03, 0x13,
        0x03, 0x82, 0x0a, 0x21, 0x00
    ];

    public static bool IsSubjectPublicKeyInfo(ReadOnlySpan<byte> subjectPublicKeyInfo) =>
        subjectPublicKeyInfo.Length == SubjectPublicKeyInfoLength &&
        subjectPublicKeyInfo.StartsWith(SubjectPublicKeyInfoPrefix);

    /// <summary>
    /// Verifies a detached ML-DSA-87 signature.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> subjectPublicKeyInfo, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        // Malformed input gives false rather than an exception, both here and through the catch
        // around the library calls.
        if (!IsSubjectPublicKeyInfo(subjectPublicKeyInfo) || signature.Length != SignatureLength)
        {
            return false;
        }

        try
        {
            // The slice after the prefix is exactly 2592 bytes, because the total length was
            // checked above.
            var publicKey = subjectPublicKeyInfo[SubjectPublicKeyInfoPrefix.Length..].ToArray();
            var parameters = MLDsaPublicKeyParameters.FromEncoding(MLDsaParameters.ml_dsa_87, publicKey);
            // The deterministic flag affects only signing; verification checks the signature the
            // same way either way.
            var verifier = new MLDsaSigner(MLDsaParameters.ml_dsa_87, deterministic: true);
            verifier.Init(false, parameters);
            verifier.BlockUpdate(message);
            return verifier.VerifySignature(signature.ToArray());
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Throws unless the key is exactly 2592 bytes, and returns a new 2614-byte array that starts
    /// with the prefix.
    /// </summary>
    internal static byte[] EncodeSubjectPublicKeyInfo(ReadOnlySpan<byte> publicKey)
    {
        if (publicKey.Length != PublicKeyLength)
        {
            throw new ArgumentException("An ML-DSA-87 public key has 2592 bytes.", nameof(publicKey));
        }

        var encoded = new byte[SubjectPublicKeyInfoLength];
        SubjectPublicKeyInfoPrefix.CopyTo(encoded);
        publicKey.CopyTo(encoded.AsSpan(SubjectPublicKeyInfoPrefix.Length));
        return encoded;
    }
}
