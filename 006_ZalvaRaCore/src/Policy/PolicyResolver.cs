namespace ZalvaRa.Core.Policy;

/// <summary>
/// Chooses, between the copies of the policy, the one that the client must obey
/// (PolicyDesign.md 4).
///
/// Rules, in order:
/// <list type="number">
///   <item><description>the managed policy (<c>HKLM</c> on Windows) always wins;</description></item>
///   <item><description>when there is a signed policy URL and a token was retrieved from it,
///   <b>that</b> one prevails over the cache;</description></item>
///   <item><description>without a remote copy, the local cache applies;</description></item>
///   <item><description>without any policy, <see cref="TunnelPolicy.Default"/>;</description></item>
///   <item><description>a signed policy that does not verify restricts the client by
///   itself (<see cref="ResolvedPolicy.Restrictive"/>), whatever the source.</description></item>
/// </list>
/// </summary>
public static class PolicyResolver
{
    /// <summary>
    /// Resolves the effective policy.
    /// </summary>
    /// <param name="trust">The local trust; it determines what is "signed" and <b>requires</b> a signature.</param>
    /// <param name="localContent">
    /// Bytes of the local cached copy (signed token or plain JSON). Empty when there is none.
    /// </param>
    /// <param name="remoteToken">
    /// Token last retrieved from <see cref="PolicyTrustSettings.PolicyUrl"/>, or
    /// <see langword="null"/> when it was not possible to retrieve it (offline, error).
    /// </param>
    /// <param name="lastAcceptedSerial">
    /// Highest <c>serial</c> in anti-rollback that has already been seen valid.
    /// </param>
    /// <param name="managedPolicy">
    /// Policy deployed by administrative means (non-user path); when present it prevails.
    /// </param>
    public static ResolvedPolicy Resolve (
        PolicyTrustSettings trust,
        ReadOnlySpan<byte> localContent,
        string? remoteToken,
        long? lastAcceptedSerial,
        DateTimeOffset now,
        TunnelPolicy? managedPolicy = null)
    {
        // A null trust cannot fall back to a default; callers pass PolicyTrustSettings.None when
        // there is no anchor.
        ArgumentNullException.ThrowIfNull(trust);

        // A system policy does not relate to the user's trust: it wins always.
        if (managedPolicy is not null)
            return new ResolvedPolicy(managedPolicy, "managed");

        // A retrieved remote token outranks the cache even when the cache is newer; a remote token
        // that fails verification gives a restrictive policy rather than falling back to the
        // cache.
        if (trust.PolicyUrl is not null && remoteToken is not null)
            return FromToken(remoteToken, trust, lastAcceptedSerial, now, "remote");

        // An empty cache with no URL is the only path to the default policy; once a URL is
        // configured, having nothing cached denies.
        if (localContent.IsEmpty)
        {
            // Without a policy URL the default policy applies; with a URL and no cached copy,
            // the policy is unavailable.
            return trust.PolicyUrl is null
                ? ResolvedPolicy.Default
                : ResolvedPolicy.Restrictive(
                    "policy_unavailable",
                    "The remote policy has never been retrieved and there is no local policy.");
        }

        // The token check runs before the signature requirement, so a signed cache is verified
        // even when no signature is required.
        if (PolicyJwt.LooksLikeToken(localContent))
        {
            string text;

            try
            {
                // Strict UTF-8 without BOM: invalid bytes throw here instead of being replaced, so
                // a damaged token is reported as not text rather than as a bad signature.
                text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true)
                    .GetString(localContent);
            }
            catch (System.Text.DecoderFallbackException)
            {
                return ResolvedPolicy.Restrictive("policy_invalid", "The local signed policy is not text.");
            }

            // A cached token goes through the same verification and anti-rollback check as a
            // remote one; only the reported source differs.
            return FromToken(text, trust, lastAcceptedSerial, now, "local");
        }

        // Plain JSON: accepted only when nobody requires a signed one.
        if (trust.SignatureRequired)
            return ResolvedPolicy.Restrictive(
                "policy_signature_invalid",
                "A signed policy is required but the local policy is a plain JSON file.");

        // Reached only when no signature is required and the content is not token-shaped.
        var parsed = TunnelPolicyParser.Parse(localContent);

        // A parser failure without its own code is reported as policy_invalid.
        return parsed.Succeeded
            ? new ResolvedPolicy(parsed.Policy!, "local")
            : ResolvedPolicy.Restrictive(parsed.Error ?? "policy_invalid", parsed.Detail);
    }

    /// <summary>
    /// Indicates whether the <paramref name="serial"/> respects the anti-rollback floor.
    /// </summary>
    public static bool IsNotRolledBack (long? serial, long? lastAcceptedSerial)
        => lastAcceptedSerial is null || (serial is not null && serial >= lastAcceptedSerial.Value);

    /// <summary>
    /// Verification comes before the rollback check, so an unverified serial never counts against
    /// the floor.
    /// </summary>
    private static ResolvedPolicy FromToken (
        string token, PolicyTrustSettings trust, long? lastAcceptedSerial, DateTimeOffset now, string source)
    {
        var verified = PolicyJwt.Verify(token, trust.Keys, now);

        if (!verified.Succeeded)
            return ResolvedPolicy.Restrictive(verified.Error ?? "policy_invalid", verified.Detail);

        // With a floor set, a verified policy without a serial is treated as rolled back; an equal
        // serial passes, so re-reading the same policy is accepted.
        if (!IsNotRolledBack(verified.Policy!.Serial, lastAcceptedSerial))
            return ResolvedPolicy.Restrictive(
                "policy_rolled_back",
                $"The serial {verified.Policy.Serial} is lower than the last accepted serial {lastAcceptedSerial}.");

        return new ResolvedPolicy(verified.Policy!, source);
    }
}
