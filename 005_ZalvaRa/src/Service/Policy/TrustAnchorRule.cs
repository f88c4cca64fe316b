/*
 * Decides whether a policy import's trust settings (keys, signature requirement, URL) set a new
 * trust baseline, leave the stored one unchanged, or are refused. A non-null result is returned
 * only when nothing is stored yet, and it is the document to persist. In every other case the
 * result is null, and error is set to Locked when the stored record is corrupt or a requested
 * setting differs from it.
 */
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Policy;

// Policy trust-key / signature-mode / URL anchors: the first request creates the trust baseline; later requests that would change it are rejected as locked.
public static class TrustAnchorRule
{
    public const string Locked = "trust_locked";

    public static PolicyTrustDocument? Decide(
        PolicyTrustDocument? stored,
        bool storedIsCorrupt,
        IReadOnlyList<PolicyTrustKey>? requestedKeys,
        bool requireSignature,
        Uri? url,
        out string? error)
    {
        error = null;
        // With no trust setting requested there is nothing to anchor, so even a corrupt stored
        // record produces no error.
        if (requestedKeys is null && !requireSignature && url is null)
            return null;

        if (storedIsCorrupt)
        {
            error = Locked;
            return null;
        }

        if (stored is null)
        {
            return new PolicyTrustDocument
            {
                Keys = (requestedKeys ?? Array.Empty<PolicyTrustKey>()).Select(key => key.Base64).ToList(),
                RequireSignature = requireSignature,
                PolicyUrl = url?.AbsoluteUri,
            };
        }

        // Omitted settings count as matching, and a false requireSignature always matches. So a
        // request can leave a stored true requirement in place but cannot add one: stored false
        // with requested true gives Locked.
        var keysMatch = requestedKeys is null || SameKeys(stored.Keys, requestedKeys);
        var signatureMatches = !requireSignature || stored.RequireSignature;
        var urlMatches = url is null || string.Equals(stored.PolicyUrl, url.AbsoluteUri, StringComparison.Ordinal);
        if (keysMatch & signatureMatches & urlMatches)
            return null;

        error = Locked;
        return null;
    }

    private static bool SameKeys(IReadOnlyList<string> stored, IReadOnlyList<PolicyTrustKey> requested)
    {
        var storedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in stored)
        {
            if (!PolicyTrustKey.TryParse(id, out var key))
                return false;
            storedIds.Add(key.KeyId);
        }

        // Keys compare as sets of KeyId, so order and duplicates don't matter; any stored entry
        // that fails to parse makes the sets differ.
        return storedIds.SetEquals(requested.Select(key => key.KeyId));
    }
}
