using ZalvaRa.Platform.Windows.Sessions;
using ZalvaRa.Service.History;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Service.Updates;

namespace ZalvaRa.Service.Hosting;

/// <summary>
/// Connects at start what should be connected: first the tunnel an upgrade took down, then, once
/// a user is signed in on the console, the tunnel the machine settings open at the logon, unless
/// a tunnel is up already.
/// </summary>
public sealed partial class AutoConnectService(
    TunnelManager manager,
    MachineSettingsService settings,
    UpgradeResumer resumer,
    IInteractiveSessionProbe sessions,
    TimeProvider time,
    ILogger<AutoConnectService> logger) : BackgroundService
{
    /// <summary>How often the console is checked for a signed-in user.</summary>
    public static readonly TimeSpan SessionPollInterval = TimeSpan.FromSeconds(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await resumer.RunAsync(stoppingToken).ConfigureAwait(false);

        while (sessions.ActiveUserSession() is null)
        {
            await Task.Delay(SessionPollInterval, time, stoppingToken).ConfigureAwait(false);
        }

        if (manager.Snapshot.HasActiveTunnel
            || await settings.AutoConnectTargetAsync(stoppingToken).ConfigureAwait(false) is not { } tunnel)
        {
            return;
        }
        try
        {
            await manager.ConnectAsync(tunnel, stoppingToken).ConfigureAwait(false);
            LogConnected(logger, tunnel);
        }
        catch (TunnelOperationException exception)
        {
            LogConnectFailed(logger, tunnel, exception.ErrorCode);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelId} connected at the logon.")]
    private static partial void LogConnected(ILogger logger, string tunnelId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Tunnel {TunnelId} could not be connected at the logon ({ErrorCode}).")]
    private static partial void LogConnectFailed(ILogger logger, string tunnelId, string errorCode);
}
