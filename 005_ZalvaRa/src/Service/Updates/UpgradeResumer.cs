using Microsoft.Extensions.Logging;
using ZalvaRa.Installer.Actions;
using ZalvaRa.Platform.Windows.Sessions;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Service.Updates;

/// <summary>
/// The updated service gives back what it takes with it.
/// It takes the record the installer left and, while it is still fresh,
/// restores what the installation took away from the user: the tunnel that
/// was connected, and the desktop application in each session.
/// </summary>
/// <remarks>
/// Initializes a new instance.
/// </remarks>
public sealed partial class UpgradeResumer(
    IUpgradeResumeStore store,
    TunnelManager manager,
    ITunnelPolicyProvider policy,
    IUserSessionLauncher launcher,
    string applicationPath,
    TimeProvider time,
    ILogger<UpgradeResumer> logger)
{
    private readonly IUpgradeResumeStore _store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly TunnelManager _manager = manager ?? throw new ArgumentNullException(nameof(manager));
    private readonly ITunnelPolicyProvider _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    private readonly IUserSessionLauncher _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
    private readonly string _applicationPath = string.IsNullOrWhiteSpace(applicationPath)
        ? throw new ArgumentException("The application path is required.", nameof(applicationPath))
        : applicationPath;
    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private readonly ILogger<UpgradeResumer> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// How the desktop application is started again.
    /// It is started in the background, so it does not take the
    /// screen after an update: it is there for the user to find.
    /// </summary>
    public const string ApplicationArguments = "--background";

    /// <summary>
    /// Applies the record the installer left, if any.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // The record is taken before anything is checked, so whether it is used or found stale, a
        // later start of the service does not find it again.
        var record = _store.Take();
        if (record is null)
        {
            return;
        }

        // One instant serves both freshness checks, so the tunnel and the sessions cannot be
        // judged against different times.
        var now = _time.GetUtcNow().UtcDateTime;
        // The refreshed policy is awaited before any decision; if the refresh throws, nothing is
        // reconnected or restarted.
        var snapshot = await _policy.RefreshAsync(cancellationToken).ConfigureAwait(false);

        // The policy is read again first: if the administrator no longer allows
        // this to connect at all, connecting again after an update would be one way
        // around that decision.
        var tunnel = record.TunnelToReconnect(
            now,
            snapshot.Policy,
            _manager.Snapshot.HasActiveTunnel);

        if (tunnel is not null)
        {
            try
            {
                // Only the tunnel failure type is absorbed; any other exception ends the run
                // before the sessions are restarted.
                await _manager.ConnectAsync(tunnel, cancellationToken).ConfigureAwait(false);
                LogReconnected(_logger, tunnel);
            }
            catch (TunnelOperationException exception)
            {
                // The desktop application is still started, without the tunnel.
                LogReconnectFailed(_logger, tunnel, exception.ErrorCode);
            }
        }
        else if (record.TunnelId is not null)
        {
            LogNotReconnected(_logger, record.TunnelId);
        }

        // A stale record yields no sessions, so the application check and the loop below are
        // skipped with it.
        var sessions = record.SessionsToRestart(now);

        // The file is only checked when there is a session to start, so an empty list never logs a
        // missing application.
        if (sessions.Count > 0 && !File.Exists(_applicationPath))
        {
            // The desktop application is not installed here.
            LogApplicationMissing(_logger);
            return;
        }

        foreach (var session in sessions)
        {
            // Every session is attempted: a session where launching failed does not
            // stop the others.
            var failure = _launcher.TryLaunch(session.Key, session.Value, _applicationPath, ApplicationArguments);
            // A null result means success; any other value is the reason logged for that session.
            if (failure is null)
            {
                LogApplicationStarted(_logger, session.Key);
            }
            else
            {
                LogApplicationNotStarted(_logger, session.Key, failure);
            }
        }
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Tunnel {TunnelId} connected again after the upgrade.")]
    private static partial void LogReconnected(ILogger logger, string tunnelId);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Tunnel {TunnelId} could not be connected again after the upgrade ({ErrorCode}).")]
    private static partial void LogReconnectFailed(ILogger logger, string tunnelId, string errorCode);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Tunnel {TunnelId} was up before the upgrade and is not connected again (record too old, another tunnel up, or connections refused by the policy).")]
    private static partial void LogNotReconnected(ILogger logger, string tunnelId);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The desktop application is not installed: not started again after the upgrade.")]
    private static partial void LogApplicationMissing(ILogger logger);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Desktop application started again in session {SessionId} after the upgrade.")]
    private static partial void LogApplicationStarted(ILogger logger, int sessionId);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Desktop application not started again in session {SessionId}: {Reason}.")]
    private static partial void LogApplicationNotStarted(ILogger logger, int sessionId, string reason);
}
