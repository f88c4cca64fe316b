using System.Threading.Channels;
using ZalvaRa.Ipc;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Service.Updates;

namespace ZalvaRa.Service.History;

/// <summary>
/// Writes what happens to the connection into the session history and the event journal, and
/// remembers the last tunnel connected in the machine settings; update installations and the
/// policies received go to the journal too.
/// </summary>
/// <remarks>
/// The state changes are read in the order the tunnel manager raised them, and the writes they
/// call for are queued and made one at a time by one task, so a handler never holds up the
/// manager's lock.
/// </remarks>
public sealed partial class ActivityRecorder : IDisposable
{
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(5);
    private readonly TunnelManager _manager;
    private readonly SessionHistory _sessions;
    private readonly EventJournal _journal;
    private readonly TimeProvider _time;
    private readonly ILogger<ActivityRecorder> _logger;
    private readonly MachineSettingsService? _settings;
    private readonly UpdateCoordinator? _updates;
    private readonly ITunnelPolicyProvider? _tunnelPolicy;
    private readonly Channel<Func<CancellationToken, Task>> _work =
        Channel.CreateUnbounded<Func<CancellationToken, Task>>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _writer;
    private readonly Lock _stateLock = new();
    private ConnectionSnapshot _last;
    private string? _installing;

    public ActivityRecorder(
        TunnelManager manager,
        SessionHistory sessions,
        EventJournal journal,
        TimeProvider time,
        ILogger<ActivityRecorder> logger,
        MachineSettingsService? settings = null,
        UpdateCoordinator? updates = null,
        ITunnelPolicyProvider? tunnelPolicy = null)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);
        _manager = manager;
        _sessions = sessions;
        _journal = journal;
        _time = time;
        _logger = logger;
        _settings = settings;
        _updates = updates;
        _tunnelPolicy = tunnelPolicy;

        _last = manager.Snapshot;
        _manager.StateChanged += OnStateChanged;
        if (_updates is not null) _updates.Changed += OnUpdateChanged;
        if (_tunnelPolicy is not null) _tunnelPolicy.Changed += OnPolicyChanged;
        _writer = Task.Run(WriteAllAsync);
    }

    /// <summary>Stops listening and waits, for a few seconds at most, for the queued writes.</summary>
    public void Dispose()
    {
        _manager.StateChanged -= OnStateChanged;
        if (_updates is not null) _updates.Changed -= OnUpdateChanged;
        if (_tunnelPolicy is not null) _tunnelPolicy.Changed -= OnPolicyChanged;
        _work.Writer.TryComplete();
        _writer.Wait(DrainTimeout);
    }

    private void OnStateChanged(object? sender, ConnectionSnapshot snapshot)
    {
        ConnectionSnapshot previous;
        lock (_stateLock)
        {
            previous = _last;
            _last = snapshot;
        }
        var now = _time.GetUtcNow();
        var id = snapshot.ActiveTunnel ?? previous.ActiveTunnel;
        if (id is null)
        {
            return;
        }
        var name = snapshot.ActiveDisplayName ?? previous.ActiveDisplayName ?? id;

        switch (snapshot.Status)
        {
            case "connected" when previous.Status == "connected"
                                  && string.Equals(previous.ActiveTunnel, id, StringComparison.OrdinalIgnoreCase):
                // The same session goes on: only its counters moved.
                Enqueue(ct => _sessions.UpdateCountersAsync(snapshot.ReceivedBytes, snapshot.SentBytes, now, ct));
                break;
            case "connected" when previous.Status == "connecting":
                Enqueue(async ct =>
                {
                    await _sessions.StartAsync(id, name, snapshot.ConnectedSince ?? now, ct).ConfigureAwait(false);
                    await LogAsync(new() { Sequence = 0, At = now, Code = JournalEventCodes.Connected, TunnelId = id, TunnelName = name }, ct).ConfigureAwait(false);
                    if (_settings is not null) await _settings.RecordLastTunnelAsync(id, name, ct).ConfigureAwait(false);
                });
                break;
            case "connected":
                // A tunnel found running when the service started: its session goes on.
                Enqueue(async ct =>
                {
                    await _sessions.ResumeAsync(id, name, snapshot.ConnectedSince ?? now, ct).ConfigureAwait(false);
                    await LogAsync(new() { Sequence = 0, At = now, Code = JournalEventCodes.Resumed, TunnelId = id, TunnelName = name }, ct).ConfigureAwait(false);
                });
                break;
            case "failed" when previous.Status == "connected":
                // The tunnel fell over on its own.
                Enqueue(async ct =>
                {
                    await _sessions.EndAsync(SessionEndCauses.Lost, now, snapshot.ReceivedBytes, snapshot.SentBytes, ct).ConfigureAwait(false);
                    await LogAsync(new() { Sequence = 0, At = now, Code = JournalEventCodes.Lost, TunnelId = id, TunnelName = name, ErrorCode = snapshot.ErrorCode }, ct).ConfigureAwait(false);
                });
                break;
            case "failed":
                // A start or a stop that failed.
                Enqueue(ct => LogAsync(new() { Sequence = 0, At = now, Code = JournalEventCodes.Error, TunnelId = id, TunnelName = name, ErrorCode = snapshot.ErrorCode }, ct));
                break;
            case "disconnected" when previous.Status == "disconnecting":
                var cause = SessionEndCauses.IsKnown(snapshot.EndCause) ? snapshot.EndCause! : SessionEndCauses.Stopped;
                Enqueue(async ct =>
                {
                    await _sessions.EndAsync(cause, now, previous.ReceivedBytes, previous.SentBytes, ct).ConfigureAwait(false);
                    await LogAsync(new() { Sequence = 0, At = now, Code = JournalEventCodes.Disconnected, TunnelId = id, TunnelName = name, Cause = cause }, ct).ConfigureAwait(false);
                });
                break;
        }
    }

    private void OnUpdateChanged(object? sender, UpdateStatus status)
    {
        // One entry per version the installer is started for.
        if (status.State != UpdateStates.Installing || status.AvailableVersion is not { } version
            || Interlocked.Exchange(ref _installing, version) == version)
        {
            return;
        }
        Enqueue(ct => LogAsync(new() { Sequence = 0, At = default, Code = JournalEventCodes.Update, Version = version }, ct));
    }

    private void OnPolicyChanged(object? sender, PolicySnapshot policy) =>
        Enqueue(ct => LogAsync(new()
        {
            Sequence = 0,
            At = default,
            Code = JournalEventCodes.PolicyReceived,
            Source = policy.Resolved.Source,
            PolicySerial = policy.Policy.Serial,
        }, ct));

    private Task LogAsync(JournalEvent entry, CancellationToken cancellationToken) =>
        _journal.AppendAsync(entry, cancellationToken);

    private void Enqueue(Func<CancellationToken, Task> write) => _work.Writer.TryWrite(write);

    private async Task WriteAllAsync()
    {
        await foreach (var write in _work.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                await write(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A record that cannot be written is lost, not the ones after it.
                LogWriteFailed(_logger, exception.GetType().Name);
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "An activity record could not be written ({ExceptionType}).")]
    private static partial void LogWriteFailed(ILogger logger, string exceptionType);
}
