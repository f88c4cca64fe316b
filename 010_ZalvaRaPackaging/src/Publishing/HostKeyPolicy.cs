using System.Security.Cryptography;

namespace ZalvaRa.Packaging.Publishing;

/// <summary>
/// Pins an SSH host key by its SHA-256 fingerprint.
/// </summary>
public static class HostKeyPolicy
{
    /// <summary>The prefix a normalized fingerprint carries.</summary>
    public const string Prefix = "SHA256:";

    /// <summary>An empty pin yields <see cref="HostKeyDecision.Unknown"/>; a known fingerprint must match.</summary>
    public static HostKeyDecision Decide(string pinned, string presented)
    {
        ArgumentNullException.ThrowIfNull(presented);
        // A whitespace-only pin is not empty here, so it is normalized and compared.
        if (string.IsNullOrEmpty(pinned))
        {
            return HostKeyDecision.Unknown;
        }

        var expected = Normalize(pinned);
        var actual = Normalize(presented);
        // Ordinal comparison keeps base64 case significant.
        return string.Equals(expected, actual, StringComparison.Ordinal)
            ? HostKeyDecision.Trusted
            : HostKeyDecision.Mismatch;
    }

    /// <summary>
    /// Trims the fingerprint, drops an optional prefix and trailing base64 padding, and puts the
    /// canonical prefix in front.
    /// </summary>
    public static string Normalize(string fingerprint)
    {
        ArgumentNullException.ThrowIfNull(fingerprint);
        var digits = fingerprint.Trim();
        // The prefix is matched case-insensitively but always re-added in canonical case, so
        // "sha256:" and "SHA256:" normalize alike.
        if (digits.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            digits = digits[Prefix.Length..];
        }

        // Stripping '=' lets padded and unpadded base64 compare equal; a SHA-256 digest is 32
        // bytes, so base64 gives 44 characters ending in one '=', leaving 43 digits.
        return Prefix + digits.TrimEnd('=');
    }

    /// <summary>The canonical fingerprint of a raw host key.</summary>
    public static string FingerprintOf(ReadOnlySpan<byte> hostKey)
        => Prefix + Convert.ToBase64String(SHA256.HashData(hostKey)).TrimEnd('=');
}
