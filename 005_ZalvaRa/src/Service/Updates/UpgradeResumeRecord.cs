using ZalvaRa.Core.Policy;
using ZalvaRa.Installer.Actions;

namespace ZalvaRa.Service.Updates;

/// <summary>What the service gives back once installed.</summary>
/// <param name="TunnelId">The tunnel that was connected, if any.</param>
/// <param name="Sessions">The desktop application, by interactive session.</param>
/// <param name="Ticks">When the record was written.</param>
public sealed record UpgradeResumeRecord(
    string? TunnelId,
    IReadOnlyList<KeyValuePair<int, string>> Sessions,
    string Ticks)
{
    /// <summary>The tunnel to connect again, if it may be.</summary>
    public string? TunnelToReconnect(DateTime now, TunnelPolicy policy, bool hasActiveTunnel)
    {
        ArgumentNullException.ThrowIfNull(policy);

        // The tunnel is withheld for any single reason: nothing recorded, a malformed identifier,
        // a stale record, a tunnel already up, or a policy that lets nobody connect.
        if (TunnelId is null ||
            !UpgradeResumeFormat.IsTunnelId(TunnelId) ||
            !UpgradeResumeFormat.IsFresh(Ticks, now) ||
            hasActiveTunnel ||
            policy.AudienceOf("connect") == "nobody")
        {
            return null;
        }

        return TunnelId;
    }

    /// <summary>The sessions to restart, provided the record is fresh.</summary>
    public IReadOnlyList<KeyValuePair<int, string>> SessionsToRestart(DateTime now)
    {
        // The same freshness rule as the tunnel applies, so an old record restarts nothing in any
        // session.
        return UpgradeResumeFormat.IsFresh(Ticks, now)
            ? Sessions
            : Array.Empty<KeyValuePair<int, string>>();
    }
}
