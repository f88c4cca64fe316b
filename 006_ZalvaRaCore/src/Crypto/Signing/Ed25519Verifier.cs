/*
 * Checks a detached Ed25519 signature with BouncyCastle. A public key other than 32 bytes or a
 * signature other than 64 bytes gives false without calling the library. Any exception thrown
 * during verification also gives false.
 */
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// Verifies Ed25519 signatures.
/// </summary>
public static class Ed25519Verifier
{
    public const int PublicKeyLength = 32;
    public const int SignatureLength = 64;

    /// <summary>
    /// Verifies a detached Ed25519 signature.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != PublicKeyLength || signature.Length != SignatureLength)
        {
            return false;
        }

        try
        {
            return Ed25519.Verify(signature.ToArray(), 0, publicKey.ToArray(), 0, message.ToArray(), 0, message.Length);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
