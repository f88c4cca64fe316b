/*
 * Pairs a resolved policy with the time of the last remote refresh and whether that refresh
 * failed.
 */
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Policy;

public sealed record PolicySnapshot(
    ResolvedPolicy Resolved,
    DateTimeOffset? RemoteRefreshedAt,
    bool RemoteRefreshFailed)
{
    public static PolicySnapshot Default { get; } = new(ResolvedPolicy.Default, null, false);

    public TunnelPolicy Policy => Resolved.Policy;
}
