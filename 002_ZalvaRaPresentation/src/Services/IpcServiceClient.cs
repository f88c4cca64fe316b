/*
 * Gives the presentation layer its service operations by forwarding each one to a lazily opened
 * IpcClient. Every public operation first calls GetClientAsync. That method returns the cached
 * client while it reports connected. Otherwise, under a one-at-a-time lock, it detaches and
 * disposes the stale client and opens a new one through the stream factory. The current client's
 * StateChanged, EventLogged and Closed events are re-raised from this object, so subscribers keep
 * one stable source across reconnects. DisposeAsync takes the client out of the field, unhooks and
 * disposes it, then disposes the lock.
 */
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Presentation.Services;

/// <summary>
/// The service client over the framed pipe protocol. One <see cref="IpcClient"/> is kept while
/// it stays connected, and a new one is opened when it has dropped.
/// </summary>
public sealed class IpcServiceClient : IServiceClient, IAsyncDisposable
{
    /// <summary>
    /// Produces the streams for each new connection, and is kept for the life of this object
    /// because every reconnect needs it again.
    /// </summary>
    private readonly IIpcStreamFactory _factory;
    /// <summary>
    /// With a capacity of one, only one caller at a time can replace the client; the others wait
    /// and then reuse what it opened.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Null before the first call and after DisposeAsync. The fast path reads it without the lock;
    /// it is written only under the lock or by the exchange in DisposeAsync.
    /// </summary>
    private IpcClient? _client;

    /// <exception cref="ArgumentNullException">When <paramref name="factory"/> is null.</exception>
    public IpcServiceClient(IIpcStreamFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        _factory = factory;
    }

    /// <inheritdoc />
    public event EventHandler<ServiceState>? StateChanged;

    /// <inheritdoc />
    public event EventHandler? ConnectionLost;

    /// <inheritdoc />
    public event EventHandler<JournalEvent>? EventLogged;

    /// <inheritdoc />
    public async Task<ServiceState> SubscribeAsync(CancellationToken cancellationToken)
    {
        // Every operation below has this shape: get a connected client, opening one if needed,
        // then forward the call. The same token covers both the wait for a connection and the call
        // itself.
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.SubscribeAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TunnelSummary>> ListTunnelsAsync(CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        // The reply wraps the list, and only its Tunnels are returned.
        return (await client.ListTunnelsAsync(cancellationToken).ConfigureAwait(false)).Tunnels;
    }

    /// <inheritdoc />
    public async Task<TunnelDetails> GetTunnelAsync(string name, CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.GetTunnelAsync(name, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<TunnelDetails> SaveTunnelAsync(
        SaveTunnelRequest request,
        CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.SaveTunnelAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<TunnelDetails> ImportTunnelAsync(
        ImportTunnelRequest request,
        CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.ImportTunnelAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TunnelSummary>> DeleteTunnelAsync(
        string name,
        CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return (await client.DeleteTunnelAsync(name, cancellationToken).ConfigureAwait(false)).Tunnels;
    }

    /// <inheritdoc />
    public async Task<ServiceState> ConnectAsync(string name, CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.ConnectTunnelAsync(name, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ServiceState> DisconnectAsync(CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.DisconnectTunnelAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<UpdateStatus> InstallUpdateAsync(CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.InstallUpdateAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ProfileResult> ImportInstallKeyAsync(
        string key,
        CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.ImportInstallKeyAsync(
            new InstallKeyRequest { Key = key },
            cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ProfileResult> UpdateProfileAsync(CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.UpdateProfileAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ProfileResult> ApplyProfileUpdateAsync(
        ApplyProfileUpdateRequest request,
        CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.ApplyProfileUpdateAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SyncDeviceAsync(CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        await client.SyncDeviceAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<DiagnosticsReceipt> SendDiagnosticsAsync(
        DiagnosticsRequest request,
        CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.SendDiagnosticsAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<SessionList> GetSessionsAsync(CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.GetSessionsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<EventList> GetEventsAsync(
        EventListRequest request,
        CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.GetEventsAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<MachineSettings> GetSettingsAsync(CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<MachineSettings> SaveSettingsAsync(
        SaveSettingsRequest request,
        CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.SaveSettingsAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The atomic swap clears the field before disposal, so two DisposeAsync calls cannot both
        // dispose the same client.
        var client = Interlocked.Exchange(ref _client, null);
        if (client != null)
        {
            // The handlers are removed before disposal, so anything the client raises while
            // shutting down is not forwarded to subscribers.
            Detach(client);
            await client.DisposeAsync().ConfigureAwait(false);
        }

        _connectLock.Dispose();
    }

    private async Task<IpcClient> GetClientAsync(CancellationToken cancellationToken)
    {
        // This fast path takes no lock: Volatile.Read gets the latest published client, and a
        // connected one is returned at once.
        var existing = Volatile.Read(ref _client);
        if (existing is { IsConnected: true })
            return existing;

        // The wait honours the token, so a cancelled caller throws here without touching the
        // client.
        await _connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The client is checked again under the lock because another caller may have
            // reconnected while this one waited. Reusing that client avoids opening a second
            // connection.
            if (_client is { IsConnected: true })
                return _client;

            // A client that exists but is no longer connected is unhooked before it is disposed.
            // If it raises Closed during disposal, that does not surface as ConnectionLost for a
            // connection already being replaced.
            if (_client != null)
            {
                Detach(_client);
                await _client.DisposeAsync().ConfigureAwait(false);
                _client = null;
            }

            // If ConnectAsync throws, _client stays null, no handlers are attached, and the next
            // call tries again.
            var client = await IpcClient.ConnectAsync(_factory, cancellationToken).ConfigureAwait(false);
            client.StateChanged += OnStateChanged;
            client.EventLogged += OnEventLogged;
            client.Closed += OnClosed;
            // The client is published only after its handlers are attached, so one taken from the
            // fast path already forwards events.
            _client = client;
            return client;
        }
        finally
        {
            // Released in finally so that a failed or cancelled connect does not leave later
            // callers waiting forever.
            _connectLock.Release();
        }
    }

    /// <summary>
    /// Must remove exactly the handlers GetClientAsync added; a client left attached would keep
    /// raising events through this object.
    /// </summary>
    private void Detach(IpcClient client)
    {
        client.StateChanged -= OnStateChanged;
        client.EventLogged -= OnEventLogged;
        client.Closed -= OnClosed;
    }

    /// <summary>
    /// Re-raised with this object as sender, so listeners never see which IpcClient instance
    /// produced the event.
    /// </summary>
    private void OnStateChanged(object? sender, ServiceState state) =>
        StateChanged?.Invoke(this, state);

    private void OnEventLogged(object? sender, JournalEvent entry) =>
        EventLogged?.Invoke(this, entry);

    /// <summary>
    /// The client's own event arguments are dropped, so subscribers learn only that the connection
    /// went away.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e) =>
        ConnectionLost?.Invoke(this, EventArgs.Empty);
}
