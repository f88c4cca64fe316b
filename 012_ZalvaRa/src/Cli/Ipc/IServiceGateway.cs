/*
 * Declares the asynchronous service calls the CLI commands make, each taking a cancellation token.
 * Program supplies an implementation built on named pipes, and disposal is asynchronous.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Cli.Ipc;

/// <summary>The service operations the commands call, without the IPC behind them.</summary>
internal interface IServiceGateway : IAsyncDisposable
{
    Task<TunnelList> ListTunnelsAsync(CancellationToken cancellationToken);

    Task<TunnelDetails> ImportTunnelAsync(ImportTunnelRequest request, CancellationToken cancellationToken);

    Task<TunnelDetails> SaveTunnelAsync(SaveTunnelRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// TunnelRemoveCommand passes a resolved tunnel's Id here. The returned list is the set of
    /// tunnels that remain.
    /// </summary>
    Task<TunnelList> DeleteTunnelAsync(string name, CancellationToken cancellationToken);

    Task<ServiceState> ConnectAsync(string name, CancellationToken cancellationToken);

    Task<ServiceState> DisconnectAsync(CancellationToken cancellationToken);

    Task<DiagnosticsReceipt> SendDiagnosticsAsync(DiagnosticsRequest request, CancellationToken cancellationToken);
}
