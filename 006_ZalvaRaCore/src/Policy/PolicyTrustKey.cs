namespace ZalvaRa.Core.Policy;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using ZalvaRa.Core.Crypto.Jose;

/// <summary>
/// Pinned key of the publisher's P-256 signature (PolicyDesign.md 3.5, 4.2).
/// </summary>
public sealed class PolicyTrustKey
{
    /// <summary>
    /// Kept as the exact DER that was validated in TryParse; Verify imports it again on every call.
    /// </summary>
    private readonly byte[] _subjectPublicKeyInfo;

    private PolicyTrustKey (byte[] subjectPublicKeyInfo, string keyId)
    {
        _subjectPublicKeyInfo = subjectPublicKeyInfo;
        KeyId = keyId;
    }

    /// <summary>Thumbprint of the key (RFC 7638, base64url). Recorded in the profile.</summary>
    public string KeyId { get; }

    /// <summary><c>subjectPublicKeyInfo</c> in base64, as stored in the profile.</summary>
    public string Base64 => Convert.ToBase64String(_subjectPublicKeyInfo);

    /// <summary>
    /// Accepts the base64 of a <c>subjectPublicKeyInfo</c> EC P-256. The curve is verified
    /// by the OID of the key — not only by its size.
    /// </summary>
    public static bool TryParse (string? base64SubjectPublicKeyInfo,
        [NotNullWhen(true)] out PolicyTrustKey? key)
    {
        key = null;

        // 1024 characters of base64 decode to at most 768 bytes.
        if (string.IsNullOrWhiteSpace(base64SubjectPublicKeyInfo)
            // A SubjectPublicKeyInfo of P-256 has ~91 bytes; nothing legitimate comes close to
            // 1 kiB, and this guard blocks decoding arbitrarily large inputs.
            || base64SubjectPublicKeyInfo.Length > 1024)
            return false;

        byte[] der;

        try
        {
            // Trim only affects decoding; the length limit above applies to the untrimmed string.
            der = Convert.FromBase64String(base64SubjectPublicKeyInfo.Trim());

            using var ecdsa = ECDsa.Create();
            // Import alone would accept trailing bytes after a valid key, which is why the length
            // check follows.
            ecdsa.ImportSubjectPublicKeyInfo(der, out var bytesRead);

            // The import confirms that the DER is a valid key; bytesRead must cover the whole input.
            if (bytesRead != der.Length || ecdsa.KeySize != 256)
                return false;

            var parameters = ecdsa.ExportParameters(false);

            // The JWS is ES256: the key must be on the SAME curve (by OID, not only by size).
            if (parameters.Curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                return false;

            // KeyId comes from the exported parameters, so two base64 spellings of the same key
            // get the same id.
            key = new PolicyTrustKey(der, JwkThumbprint.Of(parameters));
            return true;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            // Any malformed input yields false and a null key; nothing is thrown to the caller.
            return false;
        }
    }

    /// <summary>Accepts a list separated by <c>;</c> (format of <c>trust.active.keys</c>).</summary>
    public static bool TryParseList (string? value, out IReadOnlyList<PolicyTrustKey> keys)
    {
        // keys is set before any check, so on failure the caller gets an empty or partial list,
        // never null.
        var parsed = new List<PolicyTrustKey>();
        keys = parsed;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        foreach (var part in value.Split(
            ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // One bad entry rejects the whole list, so no partial set of pinned keys is ever
            // accepted.
            if (!TryParse(part, out var key))
                return false;

            // A key may appear twice by carelessness; it does not count twice.
            if (!parsed.Any(existing => existing.KeyId == key.KeyId))
                parsed.Add(key);
        }

        // A value with only separators, such as ";;", parses to no keys and is rejected.
        return parsed.Count > 0;
    }

    /// <summary>RFC 7638 thumbprint of the public key.</summary>
    public static string KeyIdOf (ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return JwkThumbprint.Of(key.ExportParameters(false));
    }

    /// <summary>
    /// Verifies the signature (ES256, IEEE P1363 format) against the key pinned in the profile.
    ///
    /// <para>The key is recreated on every call so as not to share state of
    /// <see cref="ECDsa"/> between threads.</para>
    /// </summary>
    internal bool Verify (ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        using var ecdsa = ECDsa.Create();
        // The key was validated in TryParse, so the bytes-read count is not checked again.
        ecdsa.ImportSubjectPublicKeyInfo(_subjectPublicKeyInfo, out _);

        // Fixed 64-byte r||s as used by JWS ES256, not DER; a DER-encoded signature fails.
        return ecdsa.VerifyData(
            data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
