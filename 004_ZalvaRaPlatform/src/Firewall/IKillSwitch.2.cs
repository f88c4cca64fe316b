namespace ZalvaRa.Platform.Firewall;

/// <summary>
/// Network-layer containment for an active tunnel. Implementations must be idempotent and must
/// remove the complete kill-switch state on the target platform when disabled.
/// </summary>
public interface IKillSwitch
{
    Task EnableAsync(KillSwitchRules rules, CancellationToken cancellationToken);

    /// <summary>
    /// Disabling when nothing is enabled must succeed, since implementations are required to be
    /// idempotent.
    /// </summary>
    Task DisableAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Reports whether kill-switch state is present on the platform right now.
    /// </summary>
    Task<bool> IsEnabledAsync(CancellationToken cancellationToken);
}
