/*
 * Maintains the set of Ed25519 public keys a device trusts for remote commands, returned as
 * SigningKeyRingState values inside a SigningKeyRingUpdate. Activate pins a first catalogue
 * without any endorsement checks. Synchronize later reconciles the pins with a published
 * catalogue: it retires keys that vanish or expire, adopts new keys only through endorsements
 * signed by a pinned key, and keeps a bounded, oldest-first list of retired ids. Both derive a
 * Trusted or ReactivationRequired status through StatusOf, and RemoteCommandVerifier requires
 * Trusted before verifying any command.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalvaRa.Core.Crypto.Signing;

public static class SigningKeyRing
{
    public const string EndorsementPurpose = "zalvara/key-endorsement/v1";
    /// <summary>
    /// Catalogues are read only up to one entry past this limit, so an oversized catalogue is
    /// detected without enumerating it in full.
    /// </summary>
    public const int MaxPublishedKeys = 16;
    /// <summary>
    /// Caps unretired pins; PinEndorsedKeys stops adopting keys once this many are held.
    /// </summary>
    public const int MaxPinnedKeys = 16;
    /// <summary>
    /// Bounds the tombstone list; only the most recently retired ids beyond this count are kept.
    /// </summary>
    public const int MaxRetiredKeyIds = 64;
    /// <summary>
    /// A key id is the first 16 lowercase hex characters, that is 8 bytes, of the SHA-256 digest of
    /// the public key.
    /// </summary>
    private const int KeyIdLength = 16;

    /// <summary>
    /// Builds a pin set from keys obtained through the first activation. The bootstrap
    /// set is taken as given; every later refresh must satisfy the endorsement chain.
    /// </summary>
    public static SigningKeyRingUpdate Activate(
        IEnumerable<PublishedSigningKey> activationKeys,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(activationKeys);
        var candidates = TakeList(activationKeys, MaxPublishedKeys + 1);
        // An oversized first catalogue yields an empty, ReactivationRequired state instead of a
        // partial pin set.
        if (candidates.Count > MaxPublishedKeys)
        {
            return new SigningKeyRingUpdate(
                new SigningKeyRingState([], [], SigningKeyRingStatus.ReactivationRequired),
                SigningKeyRingRejection.TooManyKeys);
        }

        var pinned = new List<PinnedSigningKey>();
        foreach (var key in candidates)
        {
            // An entry is skipped when its id does not match its public key, its NotAfter is at or
            // before now, or its id repeats an earlier entry; the first occurrence of an id wins.
            if (!HasValidIdentifier(key) ||
                !IsActiveAt(key.NotAfter, now) ||
                FindIndex(pinned, key.KeyId) >= 0)
            {
                continue;
            }

            pinned.Add(new PinnedSigningKey(key.KeyId, key.PublicKey, key.NotAfter, false));
        }

        // Status is computed against the full candidate list, so a skipped entry can still force
        // ReactivationRequired in StatusOf.
        return new SigningKeyRingUpdate(
            new SigningKeyRingState(pinned, [], StatusOf(pinned, candidates, now)),
            SigningKeyRingRejection.None);
    }

    /// <summary>
    /// Synchronizes a device-local key ring with the published catalogue.
    /// Passing <paramref name="published"/> as <see langword="null"/> means that the
    /// transport did not produce a fresh catalogue; it is never treated as an empty one.
    /// </summary>
    public static SigningKeyRingUpdate Synchronize(
        SigningKeyRingState state,
        IEnumerable<PublishedSigningKey>? published,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(state);
        // null skips all publication processing; only the local expiry pass below changes the
        // ring.
        var publication = published == null ? null : TakeList(published, MaxPublishedKeys + 1);
        if (publication != null && publication.Count > MaxPublishedKeys)
        {
            // An oversized catalogue leaves the ring exactly as it was.
            return new SigningKeyRingUpdate(state, SigningKeyRingRejection.TooManyKeys);
        }

        // Works on new lists, so the incoming state's collections are not changed.
        var pinned = state.Keys.ToList();
        var retired = new HashSet<string>(state.RetiredKeyIds, StringComparer.Ordinal);
        if (publication != null)
        {
            // Pins missing from the catalogue are retired before endorsements are followed, so
            // they no longer count toward MaxPinnedKeys during adoption.
            ApplyPublication(pinned, publication);
            PinEndorsedKeys(pinned, retired, publication, now);
        }

        // order keeps tombstones oldest first. Ids retired in this call are appended in pin order,
        // and the HashSet stops an id that is already tombstoned from being added twice.
        var order = state.RetiredKeyIds.ToList();
        for (var index = 0; index < pinned.Count; index++)
        {
            var pin = pinned[index];

            // Local expiry retires a key the same way as removal from the publication.
            if (!pin.Retired && !pin.IsActiveAt(now))
            {
                pin = pin with { Retired = true };
                pinned[index] = pin;
            }

            if (pin.Retired && retired.Add(pin.KeyId))
            {
                order.Add(pin.KeyId);
            }
        }

        var keys = pinned.FindAll(key => !key.Retired);
        // If every pin is retired, the retired pins are kept rather than returning an empty ring;
        // StatusOf then decides the status from their activity.
        var keyring = keys.Count > 0 ? keys : pinned;
        // Trimming keeps the newest entries: with 70 ids, Slice(6, 64) drops the six oldest.
        var tombstones = order.Count <= MaxRetiredKeyIds
            ? order
            : order.Slice(order.Count - MaxRetiredKeyIds, MaxRetiredKeyIds);
        return new SigningKeyRingUpdate(
            new SigningKeyRingState(keyring, tombstones, StatusOf(keyring, publication, now)),
            SigningKeyRingRejection.None);
    }

    /// <summary>
    /// Checks that a key identifier is derived from the public key it names.
    /// </summary>
    public static bool IsValidKeyId(string? keyId, string? publicKey)
    {
        // The public key must decode to exactly 32 bytes. The id comparison is ordinal, so an
        // uppercase hex id never matches.
        if (keyId == null ||
            keyId.Length != KeyIdLength ||
            !SignatureEncoding.TryDecode(publicKey, 32, out var key))
        {
            return false;
        }

        var digest = Convert.ToHexStringLower(SHA256.HashData(key))[..KeyIdLength];
        return string.Equals(keyId, digest, StringComparison.Ordinal);
    }

    /// <summary>
    /// Members follow ordinal key order and carry the endorsement purpose constant, which differs
    /// from the command purpose, so an endorsement signature cannot pass as a command signature or
    /// the reverse.
    /// </summary>
    internal static byte[] EndorsementMessage(
        string endorsedBy,
        string keyId,
        string publicKey,
        string notAfter)
    {
        var canonical = new StringBuilder();
        canonical.Append("{\"endorsedBy\":");
        CanonicalJson.WriteString(canonical, endorsedBy);
        canonical.Append(",\"keyId\":");
        CanonicalJson.WriteString(canonical, keyId);
        canonical.Append(",\"notAfter\":");
        CanonicalJson.WriteString(canonical, notAfter);
        canonical.Append(",\"publicKey\":");
        CanonicalJson.WriteString(canonical, publicKey);
        canonical.Append(",\"purpose\":");
        CanonicalJson.WriteString(canonical, EndorsementPurpose);
        canonical.Append('}');
        return Encoding.UTF8.GetBytes(canonical.ToString());
    }

    /// <summary>
    /// Verifies the endorsement against the correct <em>previous</em> key.
    /// </summary>
    internal static bool IsEndorsedBy(PublishedSigningKey key, PinnedSigningKey endorser)
    {
        // Fails without verifying when the endorsement names a different key than endorser, or
        // when either value does not decode to its fixed length (32-byte key, 64-byte signature).
        var endorsement = key.Endorsement;
        if (endorsement is null ||
            !string.Equals(endorsement.KeyId, endorser.KeyId, StringComparison.Ordinal) ||
            !SignatureEncoding.TryDecode(endorser.PublicKey, 32, out var endorserKey) ||
            !SignatureEncoding.TryDecode(endorsement.Signature, 64, out var signature))
        {
            return false;
        }

        // The message uses the endorsement's notAfter string, which is also the value
        // PinEndorsedKeys later applies to the endorser.
        var message = EndorsementMessage(
            endorsement.KeyId,
            key.KeyId,
            key.PublicKey,
            endorsement.NotAfter);
        return Ed25519Verifier.Verify(endorserKey, message, signature);
    }

    private static void ApplyPublication(
        List<PinnedSigningKey> pinned,
        IReadOnlyList<PublishedSigningKey> published)
    {
        for (var index = 0; index < pinned.Count; index++)
        {
            var pin = pinned[index];
            // Retired pins stay retired; a catalogue entry cannot revive them.
            if (pin.Retired)
            {
                continue;
            }

            PublishedSigningKey? current = null;
            foreach (var key in published)
            {
                // A match needs both the id and the public key; a republished id with a different
                // key counts as absent and retires the pin.
                if (string.Equals(key.KeyId, pin.KeyId, StringComparison.Ordinal) &&
                    string.Equals(key.PublicKey, pin.PublicKey, StringComparison.Ordinal))
                {
                    current = key;
                    break;
                }
            }

            // NotAfter can only move earlier: a pin with no limit and a published expiry X gets X,
            // and a later published expiry never extends it.
            pinned[index] = current != null
                ? pin with { NotAfter = Earliest(pin.NotAfter, current.NotAfter) }
                : pin with { Retired = true };
        }
    }

    /// <summary>
    /// Adopts published keys that a pinned, still active key has endorsed.
    /// </summary>
    private static void PinEndorsedKeys(
        List<PinnedSigningKey> pinned,
        HashSet<string> tombstones,
        IReadOnlyList<PublishedSigningKey> published,
        DateTimeOffset now)
    {
        // Indexes of published entries that failed identity or signature checks in this call, so
        // they are not rechecked on each pass.
        var rejected = new HashSet<int>();
        var advanced = true;
        // Repeats full passes until one adds nothing, so a chain where A endorses B and B endorses
        // C is adopted in a single call, whatever the catalogue order. Each continuing pass pins a
        // new id from a finite list, so the loop ends.
        while (advanced)
        {
            advanced = false;
            for (var index = 0; index < published.Count; index++)
            {
                var key = published[index];
                // These cases are skipped without being remembered: the cap is reached, there is
                // no endorsement, the id is already pinned (retired pins included), the id is
                // tombstoned, or the key is expired at now.
                if (rejected.Contains(index) ||
                    pinned.Count(key => !key.Retired) >= MaxPinnedKeys ||
                    key.Endorsement is null ||
                    FindIndex(pinned, key.KeyId) >= 0 ||
                    tombstones.Contains(key.KeyId) ||
                    !IsActiveAt(key.NotAfter, now))
                {
                    continue;
                }

                // Entries with a malformed identifier or endorsement are remembered and skipped.
                if (!HasValidIdentifier(key))
                {
                    rejected.Add(index);
                    continue;
                }

                var endorserIndex = FindIndex(pinned, key.Endorsement.KeyId);
                // An endorser that is not pinned yet is not a rejection, because a later pass may
                // pin it first.
                if (endorserIndex < 0 || !pinned[endorserIndex].IsActiveAt(now))
                {
                    continue;
                }

                var endorser = pinned[endorserIndex];
                if (!SignedDate.TryParse(key.Endorsement.NotAfter, out var endorsedNotAfter) ||
                    !IsEndorsedBy(key, endorser))
                {
                    rejected.Add(index);
                    continue;
                }

                // Adopting a key also caps the endorser's NotAfter at the endorsement's notAfter:
                // an endorser with no limit that endorses with notAfter X ends at X.
                pinned[endorserIndex] = endorser with
                {
                    NotAfter = Earliest(endorser.NotAfter, endorsedNotAfter)
                };
                pinned.Add(new PinnedSigningKey(key.KeyId, key.PublicKey, key.NotAfter, false));
                advanced = true;
            }
        }
    }

    /// <summary>
    /// Take(count) bounds enumeration; callers pass the limit plus one to detect overflow.
    /// </summary>
    private static List<PublishedSigningKey> TakeList(
        IEnumerable<PublishedSigningKey> values,
        int count)
    {
        var list = new List<PublishedSigningKey>();
        list.AddRange(values.Take(count));
        return list;
    }

    private static SigningKeyRingStatus StatusOf(
        IReadOnlyList<PinnedSigningKey> pinned,
        IReadOnlyList<PublishedSigningKey>? published,
        DateTimeOffset now)
    {
        // ReactivationRequired results when no pin is active at now, or when the catalogue lists a
        // well-formed key with no NotAfter that is not an active pin. With no catalogue, only the
        // first condition applies.
        var active = pinned.Any(key => key.IsActiveAt(now));
        var expired = published != null && published.Any(key =>
            !key.NotAfter.HasValue &&
            HasValidIdentifier(key) &&
            !pinned.Any(pin =>
                string.Equals(pin.KeyId, key.KeyId, StringComparison.Ordinal) &&
                pin.IsActiveAt(now)));
        return !active || expired
            ? SigningKeyRingStatus.ReactivationRequired
            : SigningKeyRingStatus.Trusted;
    }

    /// <summary>
    /// Ordinal match over all pins, retired ones included; returns -1 when absent.
    /// </summary>
    private static int FindIndex(List<PinnedSigningKey> pinned, string keyId) =>
        pinned.FindIndex(key => string.Equals(key.KeyId, keyId, StringComparison.Ordinal));

    private static bool HasValidIdentifier(PublishedSigningKey key) =>
        IsValidKeyId(key.KeyId, key.PublicKey);

    /// <summary>
    /// Strict comparison: a key is inactive at the exact NotAfter instant, and null means no
    /// expiry.
    /// </summary>
    private static bool IsActiveAt(DateTimeOffset? notAfter, DateTimeOffset instant) =>
        notAfter is null || instant < notAfter.Value;

    /// <summary>
    /// null means unbounded, so Earliest(null, X) and Earliest(X, null) both return X; otherwise
    /// the smaller value is returned.
    /// </summary>
    private static DateTimeOffset? Earliest(DateTimeOffset? first, DateTimeOffset? second)
    {
        if (first is null)
        {
            return second;
        }

        return second is not null && first.Value > second.Value ? second : first;
    }
}
