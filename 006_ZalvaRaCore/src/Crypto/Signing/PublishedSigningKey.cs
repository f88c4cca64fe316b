using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// One published signing key as it appears on the wire (entitlement <c>signingKeys</c>).
/// Unlike the baked-in <see cref="PinnedSigningKey"/>, a published key can carry an
/// endorsement, which is what lets the keyring roll over without a manual update.
/// </summary>
public sealed record PublishedSigningKey(
    string KeyId,
    string PublicKey,
    // Declared expiry, when present.
    DateTimeOffset? NotAfter,
    // Endorsement naming the other key in the block; null when absent.
    PublishedSigningKeyEndorsement? Endorsement)
{
    /// <summary>
    /// Parse an entitlement's <c>signingKeys</c> block. A block that is not an array or holds
    /// too many entries is rejected; malformed members are skipped.
    /// </summary>
    public static bool TryReadAll(
        JsonElement signingKeys,
        [NotNullWhen(true)] out IReadOnlyList<PublishedSigningKey>? keys,
        out SigningKeyRingRejection rejection)
    {
        keys = null;
        if (signingKeys.ValueKind != JsonValueKind.Array)
        {
            rejection = SigningKeyRingRejection.MalformedKeys;
            return false;
        }
        // A block longer than 16 entries is refused whole rather than truncated, so a rejected
        // block never yields a partial key list.
        if (signingKeys.GetArrayLength() > 16)
        {
            rejection = SigningKeyRingRejection.TooManyKeys;
            return false;
        }
        var parsed = new List<PublishedSigningKey>();
        foreach (var item in signingKeys.EnumerateArray())
        {
            // Malformed entries are dropped silently; the block still succeeds, and an array whose
            // members all fail yields an empty list with rejection None.
            if (TryRead(item, out var key)) parsed.Add(key);
        }
        keys = parsed;
        rejection = SigningKeyRingRejection.None;
        return true;
    }

    private static bool TryRead(JsonElement item, [NotNullWhen(true)] out PublishedSigningKey? key)
    {
        key = null;
        // keyId and publicKey are required; an object with a repeated member name is refused so no
        // key depends on which duplicate a reader keeps.
        if (item.ValueKind != JsonValueKind.Object || JsonFields.HasDuplicateMembers(item)
            || !JsonFields.TryGetString(item, "keyId", out var keyId)
            || !JsonFields.TryGetString(item, "publicKey", out var publicKey))
        {
            return false;
        }
        DateTimeOffset? notAfter = null;
        // An absent or JSON null notAfter means no declared expiry; any other value must be a
        // parseable date string, or the whole entry is dropped.
        if (item.TryGetProperty("notAfter", out var na) && na.ValueKind != JsonValueKind.Null)
        {
            if (!JsonFields.TryGetString(item, "notAfter", out var raw)
                || !SignedDate.TryParse(raw, out var parsed))
            {
                return false;
            }
            notAfter = parsed;
        }
        PublishedSigningKeyEndorsement? endorsement = null;
        // A null endorsement counts as none, but a present endorsement missing any of its three
        // strings drops the entire key, not just the endorsement.
        if (item.TryGetProperty("endorsement", out var end) && end.ValueKind != JsonValueKind.Null)
        {
            // Object form only; duplicate members stay rejected in this nested object too.
            if (end.ValueKind != JsonValueKind.Object
                || JsonFields.HasDuplicateMembers(end)
                || !JsonFields.TryGetString(end, "keyId", out var signedKeyId)
                || !JsonFields.TryGetString(end, "notAfter", out var signedNotAfter)
                || !JsonFields.TryGetString(end, "signature", out var signature))
            {
                return false;
            }
            endorsement = new PublishedSigningKeyEndorsement(signedKeyId, signedNotAfter, signature);
        }
        key = new PublishedSigningKey(keyId, publicKey, notAfter, endorsement);
        return true;
    }
}

/// <summary>
/// A rollover endorsement: <c>keyId</c> and <c>notAfter</c> name the endorsed key, and
/// <c>signature</c> is the endorsing signature.
/// </summary>
public sealed record PublishedSigningKeyEndorsement(string KeyId, string NotAfter, string Signature);
