using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ZalvaRa.Core.Crypto.Jose;

/// <summary>
/// NIST SP 800 56A single-step Concatenation KDF, as profiled by RFC 7518
/// section 4.6.2.
/// </summary>
/// <remarks>
/// Unlike a password KDF there are no iterations: the input is a Diffie-Hellman
/// shared secret, so stretching it would only slow a client for no gain.
/// </remarks>
public static class ConcatKdf
{
    /// <summary>
    /// Derives a 256-bit key with empty PartyUInfo and PartyVInfo (no <c>apu</c>/<c>apv</c>).
    /// </summary>
    public static byte[] Derive(ReadOnlySpan<byte> sharedSecret, string algorithm) =>
        Derive(sharedSecret, algorithm, [], [], 256);

    /// <summary>
    /// Derives <paramref name="keyBits"/> bits of key material.
    /// </summary>
    /// <param name="sharedSecret">The ECDH shared secret Z.</param>
    /// <param name="algorithm">The algorithm identifier.</param>
    /// <param name="partyUInfo">The PartyUInfo value.</param>
    /// <param name="partyVInfo">The PartyVInfo value.</param>
    /// <param name="keyBits">The derived key length. Must be whole bytes.</param>
    public static byte[] Derive(
        ReadOnlySpan<byte> sharedSecret,
        string algorithm,
        ReadOnlySpan<byte> partyUInfo,
        ReadOnlySpan<byte> partyVInfo,
        int keyBits)
    {
        // Encoded as ASCII, so characters outside ASCII are replaced rather than kept.
        ArgumentException.ThrowIfNullOrEmpty(algorithm);
        // Capped at 256 bits because only one SHA-256 block is computed.
        if (keyBits <= 0 || keyBits > 256 || keyBits % 8 != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(keyBits), "The key length must be a multiple of 8 bits, at most 256.");
        }

        var algorithmBytes = Encoding.ASCII.GetBytes(algorithm);

        // The counter, then each value with its four-byte length - RFC 7518
        // section 4.6.2.
        var input = new byte[
            4 + sharedSecret.Length +
            4 + algorithmBytes.Length +
            4 + partyUInfo.Length +
            4 + partyVInfo.Length +
            4];
        try
        {
            var span = input.AsSpan();
            // The round counter is always 1, since only one round is run.
            BinaryPrimitives.WriteUInt32BigEndian(span, 1);
            span = span[4..];

            // Z is written with no length prefix, unlike the values that follow it.
            sharedSecret.CopyTo(span);
            span = span[sharedSecret.Length..];

            span = WriteLengthPrefixed(span, algorithmBytes);
            span = WriteLengthPrefixed(span, partyUInfo);
            span = WriteLengthPrefixed(span, partyVInfo);

            // SuppPubInfo is the key length in bits as a big-endian 32-bit value, for example 256
            // written as 00 00 01 00. SuppPrivInfo is empty.
            BinaryPrimitives.WriteUInt32BigEndian(span, (uint)keyBits);

            // One hash block - SHA-256's 32 bytes - is all a 256-bit AES
            // key-encrypting key needs, so there is no counter loop. The hash
            // is truncated to the requested length.
            var digest = SHA256.HashData(input);
            // Derived key length is keyBits divided by 8. A request for 128 bits keeps the first
            // 16 of the 32 digest bytes.
            var derived = digest[..(keyBits / 8)];
            CryptographicOperations.ZeroMemory(digest);

            return derived;
        }
        finally
        {
            // The buffer holds Z in the clear, so it is wiped in every case.
            CryptographicOperations.ZeroMemory(input);
        }
    }

    /// <summary>
    /// Writes a four-byte big-endian length and then the bytes, and returns the rest of the span.
    /// An empty value writes only the zero length.
    /// </summary>
    private static Span<byte> WriteLengthPrefixed(Span<byte> destination, ReadOnlySpan<byte> value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(destination, (uint)value.Length);
        value.CopyTo(destination[4..]);
        return destination[(4 + value.Length)..];
    }
}
