using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace ZalvaRa.Core.Crypto;

/// <summary>
/// Represents a fixed-size key used by the tunnel protocol.
/// </summary>
public sealed class TunnelKey : IEquatable<TunnelKey>, IDisposable
{
    /// <summary>
    /// Gets the decoded length of a tunnel key in bytes.
    /// </summary>
    public const int Length = 32;

    /// <summary>
    /// Gets the length of the padded Base64 representation of a tunnel key.
    /// </summary>
    public const int Base64Length = 44;

    /// <summary>
    /// ToString always returns this, so logging a key never prints its bytes.
    /// </summary>
    private const string MaskedText = "****";
    private readonly byte[] _bytes;
    private bool _disposed;

    private TunnelKey(byte[] bytes) => _bytes = bytes;

    /// <summary>
    /// Copies a tunnel key from an exact-sized byte span.
    /// </summary>
    public static TunnelKey FromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != Length)
        {
            throw new ArgumentException($"A key has exactly {Length} bytes.", nameof(bytes));
        }

        // ToArray copies the input, so the caller can clear its own buffer afterwards.
        return new TunnelKey(bytes.ToArray());
    }

    /// <summary>
    /// Tries to parse a canonical padded Base64 key.
    /// </summary>
    public static bool TryParse(string? base64, [NotNullWhen(true)] out TunnelKey? key)
    {
        key = null;
        if (base64 is null)
        {
            return false;
        }

        // Surrounding whitespace is allowed. The trimmed text must still be exactly 44 characters,
        // the padded length for 32 bytes (4 × ceil(32/3) = 44).
        var value = base64.AsSpan().Trim();
        if (value.Length != Base64Length)
        {
            return false;
        }

        // The buffer has room for 44 characters' worth of output (44 / 4 × 3 = 33 bytes), so a
        // string that decodes to the wrong size fails on bytesWritten instead of on a short
        // buffer.
        var decoded = new byte[35];
        try
        {
            // Requiring exactly 32 decoded bytes rejects strings with two padding characters,
            // which decode to fewer bytes.
            if (!Convert.TryFromBase64Chars(value, decoded, out var bytesWritten) || bytesWritten != Length)
            {
                return false;
            }

            key = FromBytes(decoded.AsSpan(0, Length));
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(decoded);
        }
    }

    /// <summary>
    /// Parses a canonical padded Base64 key and throws for invalid values.
    /// </summary>
    public static TunnelKey Parse(string? base64)
    {
        if (!TryParse(base64, out var key))
        {
            throw new FormatException($"The value is not a valid key: expected {Base64Length} base64 characters decoding to {Length} bytes.");
        }

        return key;
    }

    /// <summary>
    /// Reports whether a string is a valid tunnel key.
    /// </summary>
    public static bool IsValid(string? base64)
    {
        if (!TryParse(base64, out var key))
        {
            return false;
        }

        // The parsed copy is only needed for validation, so its bytes are cleared at once.
        key.Dispose();
        return true;
    }

    /// <summary>
    /// Returns the canonical padded Base64 representation.
    /// </summary>
    public string ToBase64String()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Convert.ToBase64String(_bytes);
    }

    /// <summary>
    /// Copies the key into an exact-sized destination span.
    /// </summary>
    public void CopyTo(Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The span copy throws if the destination is shorter than 32 bytes.
        _bytes.CopyTo(destination);
    }

    /// <summary>
    /// Creates an independent copy of the key.
    /// </summary>
    public TunnelKey Clone()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return FromBytes(_bytes);
    }

    /// <summary>
    /// Returns a diagnostic value that does not expose key material.
    /// </summary>
    public override string ToString() => MaskedText;

    /// <summary>
    /// Compares two keys without branching on byte values.
    /// </summary>
    public bool Equals(TunnelKey? other)
    {
        if (other is null)
        {
            return false;
        }

        // A null comparand returns false even on a disposed key. Disposal is checked only once
        // both keys exist.
        ObjectDisposedException.ThrowIf(_disposed, this);
        ObjectDisposedException.ThrowIf(other._disposed, other);
        // Comparison takes constant time, so timing does not reveal how many leading bytes match.
        return CryptographicOperations.FixedTimeEquals(_bytes, other._bytes);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as TunnelKey);

    /// <inheritdoc />
    public override int GetHashCode() => Length;

    /// <summary>
    /// Overwrites the in-memory key material.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Zeroing happens once. Later calls are no-ops, and other members throw after disposal.
        CryptographicOperations.ZeroMemory(_bytes);
        _disposed = true;
    }
}
