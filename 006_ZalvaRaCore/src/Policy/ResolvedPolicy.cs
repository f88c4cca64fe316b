namespace ZalvaRa.Core.Policy;

/// <summary>
/// Policy in force after resolution (PolicyDesign.md 4.3). Besides the policy itself, it
/// records <b>how</b> it was obtained (<see cref="Source"/>) and, when it is restrictive,
/// <b>why</b>, in a log-safe form.
/// </summary>
/// <param name="Policy">Policy in force.</param>
/// <param name="Source">Origin of the policy: <c>managed</c>, <c>remote</c>, <c>local</c>, <c>restrictive</c> or <c>default</c>.</param>
/// <param name="Error">
/// Error code (see <see cref="PolicyErrors"/>) when the policy is absent or denies.
/// <see langword="null"/> in normal updates.
/// </param>
/// <param name="Detail">Description suitable for logs, without tokens or signatures.</param>
public sealed record ResolvedPolicy (
    TunnelPolicy Policy,
    string Source,
    string? Error = null,
    string? Detail = null)
{
    /// <summary>
    /// Policy that <b>denies without informing</b> which missing verification caused that — the
    /// client does not say whether it is a wrong URL, a removed signature, expired, rolled back or
    /// adulterated, and must not do so either.
    /// </summary>
    public static ResolvedPolicy Restrictive (string error, string detail)
        => new(TunnelPolicy.Restrictive, "restrictive", error, detail);

    /// <summary>
    /// A single shared instance; records compare by value, so callers can compare against it
    /// safely.
    /// </summary>
    public static ResolvedPolicy Default { get; } = new(TunnelPolicy.Default, "default");
}
