using System.Diagnostics.CodeAnalysis;
using ZalvaRa.Core.Crypto.Signing;

namespace ZalvaRa.Core.Updates;

/// <summary>
/// The composite key the installer embeds: one Ed25519 public key paired with one ML-DSA-87
/// SubjectPublicKeyInfo.
/// </summary>
public sealed class UpdateSigningKey
{
    /// <summary>The most keys a list may hold.</summary>
    public const int MaxKeys = 8;

    /// <summary>The separator of a pair.</summary>
    public const char PairSeparator = '.';

    /// <summary>The canonical length of a pair: two encoded keys and the separator.</summary>
    public const int PairLength = 3533;

    /// <summary>The longest list accepted.</summary>
    public const int MaxListBytes = 28283;

    private readonly byte[] _ed25519PublicKey;
    private readonly byte[] _mlDsaSubjectPublicKeyInfo;

    private UpdateSigningKey(byte[] ed25519PublicKey, byte[] mlDsaSubjectPublicKeyInfo)
    {
        _ed25519PublicKey = ed25519PublicKey;
        _mlDsaSubjectPublicKeyInfo = mlDsaSubjectPublicKeyInfo;
        KeyId = KeyIdOf(ed25519PublicKey, mlDsaSubjectPublicKeyInfo);
    }

    /// <summary>The identifier a manifest and a signature name, which verifiers use to look the key up.</summary>
    public string KeyId { get; }

    /// <summary>The 32 raw public bytes the Ed25519 algorithm expects.</summary>
    public ReadOnlySpan<byte> Ed25519PublicKey => _ed25519PublicKey;

    /// <summary>The SubjectPublicKeyInfo the ML-DSA-87 verifier expects.</summary>
    public ReadOnlySpan<byte> MlDsaSubjectPublicKeyInfo => _mlDsaSubjectPublicKeyInfo;

    /// <summary>
    /// The identifier of a key pair: the first sixteen hexadecimal characters of the SHA-256 of its
    /// encodings, the Ed25519 key first.
    /// </summary>
    public static string KeyIdOf(ReadOnlySpan<byte> ed25519PublicKey, ReadOnlySpan<byte> mlDsaSubjectPublicKeyInfo)
    {
        using var digest = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        digest.AppendData(ed25519PublicKey);
        digest.AppendData(mlDsaSubjectPublicKeyInfo);
        // Sixteen hex characters keep the first 8 bytes of the digest; the Ed25519 key is hashed
        // first, so swapping the order changes every identifier.
        return Convert.ToHexStringLower(digest.GetHashAndReset())[..16];
    }

    /// <summary>Encodes a key pair in the form the embedded bundle carries.</summary>
    public static string FormatPair(ReadOnlySpan<byte> ed25519PublicKey, ReadOnlySpan<byte> mlDsaSubjectPublicKeyInfo)
        => Convert.ToBase64String(ed25519PublicKey) + PairSeparator + Convert.ToBase64String(mlDsaSubjectPublicKeyInfo);

    /// <summary>Reads a key pair, rejecting anything that is not exactly a key pair.</summary>
    public static bool TryParse(string? pair, [NotNullWhen(true)] out UpdateSigningKey? key)
    {
        key = null;
        // The pair must split into exactly two parts on '.', so extra separators or a missing one
        // fail; Base64 never contains '.', so the split cannot cut inside a key.
        var parts = (pair ?? string.Empty).Trim().Split(PairSeparator);
        if (parts.Length != 2
            || !SignatureEncoding.TryDecodeCanonical(parts[0], Ed25519Verifier.PublicKeyLength, out var ed25519)
            || !SignatureEncoding.TryDecodeCanonical(parts[1], MlDsa87Verifier.SubjectPublicKeyInfoLength, out var mlDsa)
            || !MlDsa87Verifier.IsSubjectPublicKeyInfo(mlDsa))
            return false;

        key = new UpdateSigningKey(ed25519, mlDsa);
        return true;
    }

    /// <summary>
    /// Reads the embedded list, separated by commas, semicolons or line breaks, with surrounding
    /// whitespace trimmed. Any unreadable entry, or more than the maximum of distinct keys, rejects
    /// the whole list.
    /// </summary>
    public static bool TryParseList(string? text, out IReadOnlyList<UpdateSigningKey> keys)
    {
        keys = [];
        var parsed = new List<UpdateSigningKey>();
        // Empty entries from doubled separators or blank lines are skipped, so an empty or null
        // text gives an empty list and returns true.
        foreach (var part in (text ?? string.Empty).Split([';', ',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!TryParse(part, out var key) || key is null)
                return false;

            // The current key is repeated when it is also a predecessor, and a duplicate is no
            // reason to distrust anything else in the list.
            if (!parsed.Any(existing => existing.KeyId == key.KeyId))
                parsed.Add(key);
        }
        // The limit is checked after removing duplicates, so a list with eight distinct keys and
        // repeats still passes.
        if (parsed.Count > MaxKeys)
            return false;

        keys = parsed;
        return true;
    }
}
