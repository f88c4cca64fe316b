using System.Collections.Concurrent;
using System.Threading.Channels;
using ZalvaRa.Ipc;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Service.Device;
using ZalvaRa.Service.History;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Service.Updates;

namespace ZalvaRa.Service.Ipc;

/// <summary>
/// Pushes the state to every subscribed connection whenever the connection, the tunnel policy,
/// the update status or the device link changes, and each journal event as it is logged. Each
/// connection gets the state its own caller may see, in the order the changes happened: a
/// connection has one queue, sent from by one task, so a slow client never holds up the tunnel
/// manager or another client.
/// </summary>
public sealed partial class StateBroadcaster : IDisposable
{
    private readonly TunnelManager _manager;
    private readonly IDevicePolicyProvider _devicePolicy;
    private readonly ITunnelPolicyProvider _tunnelPolicy;
    private readonly ILogger<StateBroadcaster> _logger;
    private readonly UpdateCoordinator? _updates;
    private readonly Func<bool> _hasKey;
    private readonly DeviceLink? _device;
    private readonly EventJournal? _journal;
    private readonly ConcurrentDictionary<IIpcConnection, Channel<IpcMessage>> _subscribers = new();

    public StateBroadcaster(
        TunnelManager manager,
        IDevicePolicyProvider devicePolicy,
        ITunnelPolicyProvider tunnelPolicy,
        ILogger<StateBroadcaster> logger,
        UpdateCoordinator? updates = null,
        Func<bool>? hasKey = null,
        DeviceLink? device = null,
        EventJournal? journal = null)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(devicePolicy);
        ArgumentNullException.ThrowIfNull(tunnelPolicy);
        ArgumentNullException.ThrowIfNull(logger);
        _manager = manager;
        _devicePolicy = devicePolicy;
        _tunnelPolicy = tunnelPolicy;
        _logger = logger;
        _updates = updates;
        _hasKey = hasKey ?? (() => false);
        _device = device;
        _journal = journal;

        _manager.StateChanged += OnChanged;
        _tunnelPolicy.Changed += OnChanged;
        if (_updates is not null) _updates.Changed += OnChanged;
        if (_device is not null) _device.Changed += OnChanged;
        if (_journal is not null) _journal.Logged += OnLogged;
    }

    /// <summary>
    /// Registers a connection for pushes until it closes. Subscribing the same connection twice
    /// keeps the first subscription.
    /// </summary>
    public void Subscribe(IIpcConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var queue = Channel.CreateUnbounded<IpcMessage>(new UnboundedChannelOptions { SingleReader = true });
        if (!_subscribers.TryAdd(connection, queue))
        {
            return;
        }
        connection.Closed.Register(() => Remove(connection));
        _ = SendAllAsync(connection, queue.Reader);
    }

    /// <summary>Pushes the current state to every subscriber.</summary>
    public void Publish()
    {
        var snapshot = _manager.Snapshot;
        foreach (var (connection, queue) in _subscribers)
        {
            queue.Writer.TryWrite(IpcMessages.Event(IpcMessageTypes.StateChanged,
                CreateState(snapshot, connection.Peer), IpcJsonContext.Default.ServiceState));
        }
    }

    public void Dispose()
    {
        _manager.StateChanged -= OnChanged;
        _tunnelPolicy.Changed -= OnChanged;
        if (_updates is not null) _updates.Changed -= OnChanged;
        if (_device is not null) _device.Changed -= OnChanged;
        if (_journal is not null) _journal.Logged -= OnLogged;
        foreach (var connection in _subscribers.Keys)
        {
            Remove(connection);
        }
    }

    private ServiceState CreateState(ConnectionSnapshot snapshot, IpcPeer peer) =>
        ServiceStateFactory.Create(
            snapshot,
            peer,
            _devicePolicy.Current,
            _tunnelPolicy.Current,
            _updates?.Status,
            _hasKey(),
            _device?.HasToken() ?? false,
            _device?.Status(snapshot),
            _device?.IsLinkLost() ?? false);

    private void OnChanged<T>(object? sender, T change) => Publish();

    private void OnChanged(object? sender, EventArgs change) => Publish();

    private void OnLogged(object? sender, JournalEvent entry)
    {
        foreach (var queue in _subscribers.Values)
        {
            // Each connection gets its own message: a sent payload is the connection's to wipe.
            queue.Writer.TryWrite(IpcMessages.Event(IpcMessageTypes.EventLogged, entry, IpcJsonContext.Default.JournalEvent));
        }
    }

    private void Remove(IIpcConnection connection)
    {
        if (_subscribers.TryRemove(connection, out var queue))
        {
            queue.Writer.TryComplete();
        }
    }

    private async Task SendAllAsync(IIpcConnection connection, ChannelReader<IpcMessage> reader)
    {
        try
        {
            await foreach (var message in reader.ReadAllAsync(connection.Closed).ConfigureAwait(false))
            {
                await connection.SendAsync(message, connection.Closed).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // A connection that closed or failed is dropped; the others go on receiving.
            if (!connection.Closed.IsCancellationRequested)
            {
                LogSendFailed(_logger, connection.Peer.ProcessId, exception.GetType().Name);
            }
        }
        finally
        {
            Remove(connection);
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "State push to process {ProcessId} failed ({ExceptionType}); its subscription ends.")]
    private static partial void LogSendFailed(ILogger logger, int processId, string exceptionType);
}
