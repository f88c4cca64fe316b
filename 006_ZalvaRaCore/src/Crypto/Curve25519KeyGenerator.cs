/*
 * Produces X25519 key pairs. Generate fills 32 random bytes, clamps them and wraps them as the
 * private TunnelKey. It then passes the same bytes to the private DerivePublicKey, which clamps a
 * scratch copy and multiplies the curve base point by it. The public overload copies a TunnelKey
 * out and follows the same path. Every temporary buffer is zeroed in a finally block;
 * TunnelKey.FromBytes keeps its own copy, so the zeroing does not affect the returned keys.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc7748;

namespace ZalvaRa.Core.Crypto;

/// <summary>
/// Generates X25519 key pairs for tunnel traffic protection.
/// </summary>
public static class Curve25519KeyGenerator
{
    /// <summary>
    /// Generates a clamped random private key and its corresponding public key.
    /// </summary>
    public static TunnelKeyPair Generate()
    {
        var privateBytes = new byte[TunnelKey.Length];
        try
        {
            RandomNumberGenerator.Fill(privateBytes);
            Clamp(privateBytes);

            var privateKey = TunnelKey.FromBytes(privateBytes);
            try
            {
                return new TunnelKeyPair(privateKey, DerivePublicKey(privateBytes));
            }
            catch
            {
                // If deriving the public key fails, the private key never reaches a pair, so it is
                // disposed here before the exception is rethrown.
                privateKey.Dispose();
                throw;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateBytes);
        }
    }

    /// <summary>
    /// Derives the public key from a private scalar.
    /// </summary>
    public static TunnelKey DerivePublicKey(TunnelKey privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        var privateBytes = new byte[TunnelKey.Length];
        try
        {
            privateKey.CopyTo(privateBytes);
            return DerivePublicKey(privateBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateBytes);
        }
    }

    /// <summary>
    /// Applies RFC 7748 clamping to a 32-byte private scalar.
    /// </summary>
    public static void Clamp(Span<byte> scalar)
    {
        if (scalar.Length != TunnelKey.Length)
        {
            throw new ArgumentException($"A scalar has exactly {TunnelKey.Length} bytes.", nameof(scalar));
        }

        // Clears the low three bits of the first byte and the top bit of the last byte, then sets
        // bit 6 of the last byte. A last byte of 0x00 becomes 0x40, and 0xFF becomes 0x7F.
        scalar[0] &= 0b1111_1000;
        scalar[TunnelKey.Length - 1] &= 0b0111_1111;
        scalar[TunnelKey.Length - 1] |= 0b0100_0000;
    }

    private static TunnelKey DerivePublicKey(byte[] privateBytes)
    {
        var scalar = new byte[TunnelKey.Length];
        var publicBytes = new byte[TunnelKey.Length];
        try
        {
            privateBytes.CopyTo(scalar, 0);
            // Clamping the copy again lets the public overload accept an unclamped scalar; an
            // already clamped scalar is left unchanged.
            Clamp(scalar);
            X25519.ScalarMultBase(scalar, 0, publicBytes, 0);

            return TunnelKey.FromBytes(publicBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(scalar);
            CryptographicOperations.ZeroMemory(publicBytes);
        }
    }
}
