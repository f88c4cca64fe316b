namespace ZalvaRa.Core.Policy;

/// <summary>
/// Local decisions of trust about the policy, as stored in <c>policy\trust.json</c>
/// (PolicyDesign.md 3.6) and loaded by <c>FilePolicyStore.ReadTrust</c>. These are <b>not</b>
/// part of <see cref="TunnelPolicy"/>: they never come from the downloaded policy.
/// </summary>
/// <param name="Keys">
/// Pinned P-256 keys (the active ones and, during a rotation, the retired ones).
/// </param>
/// <param name="RequireSignature">Trust file present: the local policy cannot be plain JSON.</param>
/// <param name="PolicyUrl">
/// Absolute URL of the <b>policy</b> — <b>not</b> a profile redirecting to signed policies.
/// </param>
public sealed record PolicyTrustSettings (
    IReadOnlyList<PolicyTrustKey> Keys,
    bool RequireSignature,
    Uri? PolicyUrl)
{
    /// <summary>There is no trust anchor (<c>policy\trust.json</c> absent).</summary>
    public static PolicyTrustSettings None { get; } = new([], false, null);

    /// <summary>
    /// A signed policy is required: either explicitly or because trust anchors are present.
    /// </summary>
    public bool SignatureRequired => RequireSignature || Keys.Count > 0;
}
