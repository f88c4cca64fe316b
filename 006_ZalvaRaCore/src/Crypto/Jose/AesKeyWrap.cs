using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZalvaRa.Core.Crypto.Jose;

/// <summary>
/// RFC 3394 AES Key Wrap.
/// </summary>
/// <remarks>
/// Built on the platform AES (<see cref="Aes.EncryptEcb(byte[], PaddingMode)"/>).
/// </remarks>
public static class AesKeyWrap
{
    // RFC 3394 section 2.2.3.1.
    private const ulong DefaultIv = 0xA6A6A6A6A6A6A6A6;

    /// <summary>Wraps <paramref name="key"/> under <paramref name="kek"/>.</summary>
    /// <param name="kek">A 16-, 24-, or 32-byte wrapping key.</param>
    /// <param name="key">
    /// The secret to wrap. Must be a multiple of 8 bytes, at least 16 - which a
    /// 32-byte AES key already is. The output is eight bytes longer than this.
    /// </param>
    public static byte[] Wrap(ReadOnlySpan<byte> kek, ReadOnlySpan<byte> key)
    {
        // RFC 3394 works on 64-bit blocks and needs at least two of them.
        if (key.Length < 16 || key.Length % 8 != 0)
        {
            throw new ArgumentException(
                "The key to wrap must be a multiple of 8 bytes, at least 16.", nameof(key));
        }

        var blockCount = key.Length / 8;
        var r = key.ToArray();
        var a = DefaultIv;
        var block = new byte[16];

        using var aes = Aes.Create();
        aes.Key = kek.ToArray();
        try
        {
            // Six rounds over every 64-bit block: 6 times the block count AES operations, 24 for a
            // 32-byte key.
            for (var j = 0; j <= 5; j++)
            {
                for (var i = 1; i <= blockCount; i++)
                {
                    BinaryPrimitives.WriteUInt64BigEndian(block, a);
                    r.AsSpan((i - 1) * 8, 8).CopyTo(block.AsSpan(8));

                    var encrypted = aes.EncryptEcb(block, PaddingMode.None);
                    // The step counter t equals the block count times j plus i, counting from 1 to
                    // 6 times the block count. XORing it into A makes each step distinct, and
                    // unwrapping must undo the steps in reverse order.
                    a = BinaryPrimitives.ReadUInt64BigEndian(encrypted) ^ (ulong)(blockCount * j + i);
                    encrypted.AsSpan(8, 8).CopyTo(r.AsSpan((i - 1) * 8));

                    // Each intermediate cipher block is cleared once its halves have been copied
                    // out.
                    CryptographicOperations.ZeroMemory(encrypted);
                }
            }

            // Output layout is the final integrity value A followed by the wrapped blocks, so it
            // is eight bytes longer than the key.
            var output = new byte[key.Length + 8];
            BinaryPrimitives.WriteUInt64BigEndian(output, a);
            r.CopyTo(output, 8);
            return output;
        }
        finally
        {
            // Cleared in finally so that key material is wiped even when AES throws, for example
            // on a kek of the wrong length.
            CryptographicOperations.ZeroMemory(r);
            CryptographicOperations.ZeroMemory(block);
        }
    }
}
