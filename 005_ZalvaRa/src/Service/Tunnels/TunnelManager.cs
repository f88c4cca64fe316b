using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc;
using ZalvaRa.Platform.Tunnel;

namespace ZalvaRa.Service.Tunnels;

// What the tunnel is doing, as the service last observed it, and the single place
// the rest of the service learns that has changed.
//
// Connect, Disconnect, Refresh and Recover run under a single lock, so only one
// tunnel is started or stopped at a time. The configuration text handed to the
// backend is zeroed as soon as the backend call returns. Every change of state is
// published through StateChanged.
public sealed partial class TunnelManager : IDisposable
{
    private readonly ITunnelBackend _backend;
    private readonly ILocalTunnelStore _store;
    private readonly TimeProvider _time;
    private readonly ILogger<TunnelManager> _logger;
    private readonly ISessionStartSource? _sessionStarts;

    private ConnectionSnapshot _snapshot = ConnectionSnapshot.Disconnected;

    // Serializes Connect/Disconnect/Refresh/Recover against one another.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public TunnelManager(
        ITunnelBackend backend,
        ILocalTunnelStore store,
        TimeProvider time,
        ILogger<TunnelManager> logger,
        ISessionStartSource? sessionStarts = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(time);

        _backend = backend;
        _store = store;
        _time = time;
        _logger = logger;
        _sessionStarts = sessionStarts;
    }

    // Raised on whichever thread changes the state. A subscriber must not block.
    public event EventHandler<ConnectionSnapshot>? StateChanged;

    // What the connection does. Reading is safe from any thread; the value is
    // immutable, so a reader sees one state for as long as it keeps the reference.
    public ConnectionSnapshot Snapshot => Volatile.Read(ref _snapshot);

    // Whether the named tunnel is the one currently up.
    public bool IsActive(string name)
    {
        var snapshot = Snapshot;

        return snapshot.HasActiveTunnel
            && string.Equals(snapshot.ActiveTunnel, name, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<ConnectionSnapshot> ConnectAsync(string name, CancellationToken cancellationToken)
    {
        // A token cancelled while waiting for the gate throws here, before any state is read or
        // published.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = Snapshot;

            // Only an exact, case-sensitive match on a connected tunnel returns early without an
            // event. A name differing only in case goes through the full stop-and-start path.
            if (current.Status == "connected"
                && string.Equals(current.ActiveTunnel, name, StringComparison.Ordinal))
            {
                return current;
            }

            // Any other tunnel is disconnected first.
            using var configuration = await LoadAsync(name, cancellationToken).ConfigureAwait(false)
                ?? throw new TunnelOperationException("not_found");

            // The stored configuration is loaded before anything is stopped, so an unknown or
            // unreadable name throws while the current tunnel stays up and the snapshot is
            // unchanged.
            if (current.HasActiveTunnel && current.ActiveTunnel is not null)
            {
                await StopCoreAsync(current.ActiveTunnel, "user", cancellationToken).ConfigureAwait(false);
            }
            else if (current.Status == "failed" && current.ActiveTunnel is not null)
            {
                // A tunnel that fell over on its own may still be registered at the
                // backend. Stop it before starting again.
                await TryStopAsync(current.ActiveTunnel, cancellationToken).ConfigureAwait(false);
            }

            var displayName = configuration.EffectiveDisplayName;
            // "connecting" is published before the backend call, with no start time, handshake or
            // traffic yet.
            Publish(new ConnectionSnapshot("connecting", configuration.Name, null, null, 0, 0, null) { ActiveDisplayName = displayName });

            // The configuration is serialized to a UTF-8 byte buffer so the finally below can zero
            // it in place, on success and on failure alike.
            var text = ConfWriter.WriteUtf8(configuration);

            try
            {
                await _backend.StartAsync(new TunnelDefinition(configuration.Name, text), cancellationToken).ConfigureAwait(false);
            }
            catch (TunnelBackendException exception)
            {
                LogConnectFailed(_logger, configuration.Name, exception.NativeErrorCode);

                // The failed snapshot keeps the tunnel name. A later Connect or Disconnect then
                // sees "failed" with a name and calls TryStopAsync for it.
                Publish(new ConnectionSnapshot("failed", configuration.Name, null, null, 0, 0, "tunnel_failed") { ActiveDisplayName = displayName });

                throw new TunnelOperationException("tunnel_failed", exception);
            }
            catch (Exception)
            {
                Publish(new ConnectionSnapshot("failed", configuration.Name, null, null, 0, 0, "tunnel_failed") { ActiveDisplayName = displayName });

                throw;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(text);
            }

            LogConnected(_logger, configuration.Name);

            // The start time comes from the injected TimeProvider, so a substituted provider fixes
            // the value. Traffic counters restart at 0 for the new session.
            return Publish(new ConnectionSnapshot(
                "connected",
                configuration.Name,
                _time.GetUtcNow(),
                null,
                0,
                0,
                null) { ActiveDisplayName = displayName });
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<ConnectionSnapshot> DisconnectAsync(CancellationToken cancellationToken) =>
        DisconnectAsync("stopped", cancellationToken);

    public async Task<ConnectionSnapshot> DisconnectAsync(string endCause, CancellationToken cancellationToken)
    {
        // An unknown value throws before the tunnel is touched.
        if (!SessionEndCauses.IsKnown(endCause))
        {
            throw new ArgumentOutOfRangeException(nameof(endCause));
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = Snapshot;

            // With no tunnel, nothing is stopped and no event is raised; the caller gets the
            // existing snapshot back.
            if (current.ActiveTunnel is null || current.Status == "disconnected")
            {
                return current;
            }

            if (current.Status == "failed")
            {
                // The tunnel is already gone; make sure nothing remains and report
                // a clean state rather than keeping the failure on screen.
                await TryStopAsync(current.ActiveTunnel, cancellationToken).ConfigureAwait(false);

                return Publish(ConnectionSnapshot.Disconnected);
            }

            // StopCoreAsync publishes the resulting state itself, either disconnected with this
            // end cause or failed. The line below returns that published value.
            await StopCoreAsync(current.ActiveTunnel, endCause, cancellationToken).ConfigureAwait(false);

            return Snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    // Reads the tunnel's current handshake and traffic and publishes an update.
    // The snapshot only changes when one of them did, so an idle tunnel raises
    // nothing.
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = Snapshot;

            if (current.Status != "connected" || current.ActiveTunnel is null)
            {
                return;
            }

            var status = await _backend.GetStatusAsync(current.ActiveTunnel, cancellationToken).ConfigureAwait(false);

            // No device or an error means the tunnel has gone.
            if (status.State is TunnelState.NoDevice or TunnelState.Error)
            {
                LogTunnelLost(_logger, current.ActiveTunnel, status.State);

                // The failed snapshot keeps the name, start time and last counters. The backend is
                // not stopped here; that is left to the next Connect or Disconnect.
                Publish(current with
                {
                    Status = "failed",
                    ErrorCode = "tunnel_failed",
                });

                return;
            }

            var snapshot = current with
            {
                LastHandshake = status.LatestHandshake,
                ReceivedBytes = status.ReceivedBytes,
                SentBytes = status.SentBytes,
            };

            // Snapshots compare by value, so this publishes only when the handshake or either byte
            // count moved.
            if (snapshot != current)
            {
                Publish(snapshot);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    // Reconciles what the service believes with the backend. A service that
    // starts while a stored tunnel is still running adopts it, so the state it
    // reports is connected rather than disconnected.
    public async Task RecoverAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Stored tunnels are checked in the order the store lists them. The first one found
            // Active or WaitNet is adopted and the rest are not queried. If none is running, the
            // snapshot is left as it was.
            var names = await _store.ListAsync(cancellationToken).ConfigureAwait(false);

            foreach (var name in names)
            {
                var status = await _backend.GetStatusAsync(name, cancellationToken).ConfigureAwait(false);

                // Active or WaitNet: something is running under this adapter.
                if (status.State is TunnelState.Active or TunnelState.WaitNet)
                {
                    // The start time comes from the session-start source where it
                    // has one; otherwise it stays unknown.
                    LogRecovered(_logger, name);

                    // Both lookups below fall back rather than throw on unreadable data. An
                    // adopted tunnel is therefore reported even when its record or start time
                    // cannot be read.
                    var displayName = await DisplayNameOfAsync(name, cancellationToken).ConfigureAwait(false);
                    var startedAt = await StartOfAsync(name, cancellationToken).ConfigureAwait(false);

                    Publish(new ConnectionSnapshot(
                        "connected",
                        name,
                        startedAt,
                        status.LatestHandshake,
                        status.ReceivedBytes,
                        status.SentBytes,
                        null) { ActiveDisplayName = displayName });

                    return;
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    // A stored tunnel under this id was renamed. If that tunnel is the one that is
    // up, the snapshot's display name follows; everything else about the
    // connection is unchanged.
    public void Renamed(string id, string displayName)
    {
        var snapshot = Snapshot;

        // The id is compared ignoring case, as in IsActive. An event is raised only when the
        // display name actually differs.
        if (snapshot.ActiveTunnel is not null
            && string.Equals(snapshot.ActiveTunnel, id, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(snapshot.ActiveDisplayName, displayName, StringComparison.Ordinal))
        {
            Publish(snapshot with { ActiveDisplayName = displayName });
        }
    }

    /// <summary>
    /// Only the gate is released. The backend, store and session-start source are not disposed
    /// here.
    /// </summary>
    public void Dispose() => _gate.Dispose();

    private async Task<string> DisplayNameOfAsync(string id, CancellationToken cancellationToken)
    {
        try
        {
            using var configuration = await _store.TryLoadAsync(id, cancellationToken).ConfigureAwait(false);

            // Disposing the loaded configuration is all this method needs from it. A tunnel
            // missing from the store is named by its id.
            return configuration?.EffectiveDisplayName ?? id;
        }

        // An unreadable record falls back to the id, which is a perfectly good name.
        catch (InvalidDataException)
        {
            return id;
        }
    }

    // When the running session began, according to the session-start source.
    //
    // null where there is no source, where it knows nothing of the tunnel, or
    // where it cannot be read.
    private async Task<DateTimeOffset?> StartOfAsync(string id, CancellationToken cancellationToken)
    {
        if (_sessionStarts is null)
        {
            return null;
        }

        try
        {
            // The source may itself return null when it has no record of this tunnel.
            return await _sessionStarts.ResumeStartAsync(id, cancellationToken).ConfigureAwait(false);
        }

        // A read failure is logged and the start is treated as unknown.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            LogStartUnknown(_logger, id, exception.GetType().Name);
            return null;
        }
    }

    private async Task<TunnelConfiguration?> LoadAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            return await _store.TryLoadAsync(name, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException exception)
        {
            // The details of the problem are the service's to log; the client gets
            // the stable code.
            LogLoadFailed(_logger, name, exception.Message);

            throw new TunnelOperationException("tunnel_failed", exception);
        }
    }

    private async Task StopCoreAsync(string name, string endCause, CancellationToken cancellationToken)
    {
        var current = Snapshot;

        // "disconnecting" keeps the active tunnel's name and figures. If the stop fails, the
        // snapshot goes back to those values with status "failed", so the name survives for a
        // later cleanup.
        Publish(current with { Status = "disconnecting" });

        try
        {
            await _backend.StopAsync(name, cancellationToken).ConfigureAwait(false);
        }
        catch (TunnelBackendException exception)
        {
            LogDisconnectFailed(_logger, name, exception.NativeErrorCode);

            Publish(current with { Status = "failed", ErrorCode = "tunnel_failed" });

            throw new TunnelOperationException("tunnel_failed", exception);
        }
        catch (Exception)
        {
            Publish(current with { Status = "failed", ErrorCode = "tunnel_failed" });

            throw;
        }

        LogDisconnected(_logger, name);

        // The end cause is carried on the disconnected snapshot so listeners can tell why the
        // session ended, for example "user" when Connect replaced the tunnel.
        Publish(ConnectionSnapshot.Disconnected with { EndCause = endCause });
    }

    // Stops a tunnel without publishing a new snapshot; a backend failure is
    // logged rather than thrown. Used when replacing or clearing a tunnel that
    // fell over on its own.
    private async Task TryStopAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            await _backend.StopAsync(name, cancellationToken).ConfigureAwait(false);
        }
        catch (TunnelBackendException exception)
        {
            LogDisconnectFailed(_logger, name, exception.NativeErrorCode);
        }
    }

    private ConnectionSnapshot Publish(ConnectionSnapshot snapshot)
    {
        // The new snapshot is stored before listeners run, so a handler that reads Snapshot sees
        // the value it was given.
        Volatile.Write(ref _snapshot, snapshot);

        // Most publishes happen while the gate is held. A handler that waits on Connect,
        // Disconnect, Refresh or Recover would never obtain the gate, and an exception thrown by a
        // handler surfaces in the operation that published.
        StateChanged?.Invoke(this, snapshot);

        return snapshot;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelName} connected.")]
    private static partial void LogConnected(ILogger logger, string tunnelName);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelName} disconnected.")]
    private static partial void LogDisconnected(ILogger logger, string tunnelName);

    [LoggerMessage(Level = LogLevel.Error, Message = "Tunnel {TunnelName} could not be connected (native code {NativeCode}).")]
    private static partial void LogConnectFailed(ILogger logger, string tunnelName, int? nativeCode);

    [LoggerMessage(Level = LogLevel.Error, Message = "Tunnel {TunnelName} could not be disconnected (native code {NativeCode}).")]
    private static partial void LogDisconnectFailed(ILogger logger, string tunnelName, int? nativeCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Tunnel {TunnelName} stopped unexpectedly (state {State}).")]
    private static partial void LogTunnelLost(ILogger logger, string tunnelName, TunnelState state);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelName} was still running and has been adopted.")]
    private static partial void LogRecovered(ILogger logger, string tunnelName);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The start of the session of tunnel {TunnelName} cannot be read ({ExceptionType}).")]
    private static partial void LogStartUnknown(ILogger logger, string tunnelName, string exceptionType);

    [LoggerMessage(Level = LogLevel.Error, Message = "Stored tunnel {TunnelName} cannot be read: {Reason}")]
    private static partial void LogLoadFailed(ILogger logger, string tunnelName, string reason);
}
