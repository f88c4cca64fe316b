using ZalvaRa.Ipc;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Service.History;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Service.Hosting;

/// <summary>
/// Watches the tunnel for as long as the service runs: at start it adopts a tunnel still running
/// from before the service stopped (or closes the session nothing resumes), then polls the
/// running tunnel for its handshake and traffic, which also finds a tunnel that went down; when
/// the service stops, the tunnel stops with it.
/// </summary>
/// <remarks>
/// The activity recorder is taken here so it listens before anything connects: this service is
/// registered, and so started, first.
/// </remarks>
public sealed partial class TunnelMonitorService : BackgroundService
{
    /// <summary>How often the running tunnel is read.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly TunnelManager _manager;
    private readonly SessionHistory _sessions;
    private readonly TimeProvider _time;
    private readonly ILogger<TunnelMonitorService> _logger;

    public TunnelMonitorService(
        TunnelManager manager,
        SessionHistory sessions,
        ActivityRecorder recorder,
        TimeProvider time,
        ILogger<TunnelMonitorService> logger)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        _manager = manager;
        _sessions = sessions;
        _time = time;
        _logger = logger;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _manager.RecoverAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TunnelBackendException exception)
        {
            LogBackendFailed(_logger, "recover", exception.NativeErrorCode);
        }
        if (!_manager.Snapshot.HasActiveTunnel)
        {
            // A session left open by a service that ended without closing it.
            await _sessions.CloseOrphanAsync(cancellationToken).ConfigureAwait(false);
        }
        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _manager.DisconnectAsync(SessionEndCauses.Stopped, cancellationToken).ConfigureAwait(false);
        }
        catch (TunnelOperationException exception)
        {
            LogStopFailed(_logger, exception.ErrorCode);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(PollInterval, _time, stoppingToken).ConfigureAwait(false);
            try
            {
                await _manager.RefreshAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (TunnelBackendException exception)
            {
                LogBackendFailed(_logger, "refresh", exception.NativeErrorCode);
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The tunnel backend could not {Operation} the tunnel (native code {NativeCode}).")]
    private static partial void LogBackendFailed(ILogger logger, string operation, int? nativeCode);

    [LoggerMessage(Level = LogLevel.Error, Message = "The tunnel could not be stopped with the service ({ErrorCode}).")]
    private static partial void LogStopFailed(ILogger logger, string errorCode);
}
