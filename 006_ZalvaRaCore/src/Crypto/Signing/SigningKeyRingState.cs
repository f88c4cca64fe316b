using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// The set of keys this build pins as allowed signers, plus the keys it once
/// trusted but no longer does.
/// </summary>
public sealed record SigningKeyRingState(
    IReadOnlyList<PinnedSigningKey> Keys,
    IReadOnlyList<string> RetiredKeyIds,
    SigningKeyRingStatus Status)
{
    /// <summary>Finds the pinned key with the given id.</summary>
    public bool TryGetKey(string keyId, [NotNullWhen(true)] out PinnedSigningKey? key)
    {
        // Key ids are compared ordinally, so ids differing only in case or culture-equivalent form
        // never match. With duplicate ids the first pinned entry wins. A key that is also listed
        // as retired is still returned here; callers check IsRetired separately.
        key = Keys.FirstOrDefault(pinned => string.Equals(pinned.KeyId, keyId, StringComparison.Ordinal));
        // A null key means no pinned entry had this id, so false and a null out value always go
        // together.
        return key is not null;
    }

    /// <summary>Whether the key with the given id has been retired.</summary>
    public bool IsRetired(string keyId) => RetiredKeyIds.Contains(keyId, StringComparer.Ordinal);
}

/// <summary>A proposed revocation update and, if it was refused, why.</summary>
public sealed record SigningKeyRingUpdate(
    SigningKeyRingState State,
    SigningKeyRingRejection Rejection)
{
    /// <summary>Whether the update was applied.</summary>
    public bool IsAccepted => Rejection == SigningKeyRingRejection.None;
}
