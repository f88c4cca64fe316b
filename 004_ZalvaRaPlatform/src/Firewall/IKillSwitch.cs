using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace ZalvaRa.Platform.Firewall;

/// <summary>
/// Kill switch whose rules are keyed to the tunnel interface name.
/// </summary>
public interface IKillSwitch
{
    Task EnableAsync(KillSwitchRules rules, CancellationToken ct);
    Task DisableAsync(CancellationToken ct);
    Task<bool> HealthCheckAsync(CancellationToken ct);
}

public sealed record KillSwitchRules(
    string TunnelInterfaceName,
    IReadOnlyList<IPEndPoint> AllowedEndpoints,
    bool AllowLocalNetwork,
    bool Persistent);
