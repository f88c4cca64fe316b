/*
 * Implements the CLI's service gateway over IPC. Every operation first awaits ClientAsync for a
 * connected IpcClient, then passes its arguments and cancellation token unchanged to the matching
 * client call and returns that call's result. The client is built from the injected stream factory
 * and cached in _client, so later operations share one connection until disposal.
 * ConfigureAwait(false) on each await keeps continuations off any captured synchronization
 * context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Cli.Ipc;

/// <summary>Bridges the CLI's IPC-unaware gateway contract to the <see cref="IpcClient"/>: it lazily connects the
/// client on first use and owns its lifecycle.</summary>
internal sealed class IpcServiceGateway : IServiceGateway, IAsyncDisposable
{
    /// <summary>
    /// Read only by ClientAsync, which hands it to IpcClient.ConnectAsync on each connect attempt,
    /// including retries after a failed connect.
    /// </summary>
    private readonly IIpcStreamFactory _streamFactory;
    /// <summary>
    /// Null until an operation connects successfully, and null again after DisposeAsync;
    /// ClientAsync treats null as "connect now".
    /// </summary>
    private IpcClient? _client;

    public IpcServiceGateway(IIpcStreamFactory streamFactory)
    {
        // Rejecting a null factory here makes the failure show at construction instead of at the
        // first operation that tries to connect.
        ArgumentNullException.ThrowIfNull(streamFactory);
        _streamFactory = streamFactory;
    }

    /// <summary>
    /// The inner await yields the cached or newly connected client and the outer await runs the
    /// request, so one cancellation token covers both the connect and the call.
    /// </summary>
    public async Task<ServiceState> GetStateAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).GetStateAsync(cancellationToken).ConfigureAwait(false);

    public async Task<TunnelList> ListTunnelsAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ListTunnelsAsync(cancellationToken).ConfigureAwait(false);

    public async Task<TunnelDetails> ImportTunnelAsync(ImportTunnelRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ImportTunnelAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<TunnelDetails> SaveTunnelAsync(SaveTunnelRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).SaveTunnelAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<TunnelList> DeleteTunnelAsync(string name, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).DeleteTunnelAsync(name, cancellationToken).ConfigureAwait(false);

    public async Task<PackageReport> ImportPackageAsync(PackageRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ImportPackageAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<PackageReport> VerifyPackageAsync(PackageRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).VerifyPackageAsync(request, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The gateway's ConnectAsync and DisconnectAsync forward to the client's ConnectTunnelAsync
    /// and DisconnectTunnelAsync.
    /// </summary>
    public async Task<ServiceState> ConnectAsync(string name, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ConnectTunnelAsync(name, cancellationToken).ConfigureAwait(false);

    public async Task<ServiceState> DisconnectAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).DisconnectTunnelAsync(cancellationToken).ConfigureAwait(false);

    public async Task<UpdateStatus> GetUpdateStatusAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).GetUpdateStatusAsync(cancellationToken).ConfigureAwait(false);

    public async Task<UpdateStatus> CheckForUpdatesAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).CheckForUpdatesAsync(cancellationToken).ConfigureAwait(false);

    public async Task<UpdateStatus> InstallUpdateAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).InstallUpdateAsync(cancellationToken).ConfigureAwait(false);

    public async Task<ProfileResult> UpdateProfileAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).UpdateProfileAsync(cancellationToken).ConfigureAwait(false);

    public async Task<ProfileResult> ApplyProfileUpdateAsync(ApplyProfileUpdateRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ApplyProfileUpdateAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<DiagnosticsReceipt> SendDiagnosticsAsync(DiagnosticsRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).SendDiagnosticsAsync(request, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// If no operation ever connected, there is no client and disposal does nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_client is not null)
        {
            await _client.DisposeAsync().ConfigureAwait(false);
            // Clearing the field after disposal makes a second DisposeAsync call a no-op instead
            // of disposing the same client twice.
            _client = null;
        }
    }

    /// <summary>Connects on first use and reuses the connected client afterwards; a failed connect is retried on the
    /// next operation.</summary>
    private async Task<IpcClient> ClientAsync(CancellationToken cancellationToken) =>
        _client ??= await IpcClient.ConnectAsync(_streamFactory, cancellationToken).ConfigureAwait(false);
}
