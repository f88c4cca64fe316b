using System.Security.Cryptography;

namespace ZalvaRa.Core.Crypto;

/// <summary>
/// Generates symmetric keys used for post-quantum tunnel protection.
/// </summary>
public static class PresharedKeyGenerator
{
    /// <summary>
    /// Generates a random 32-byte key for use in a pairwise tunnel peering.
    /// </summary>
    public static TunnelKey Generate()
    {
        // The key is built on the stack, so no heap copy is left behind except the array owned by
        // the returned key.
        Span<byte> bytes = stackalloc byte[TunnelKey.Length];
        try
        {
            RandomNumberGenerator.Fill(bytes);
            return TunnelKey.FromBytes(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
