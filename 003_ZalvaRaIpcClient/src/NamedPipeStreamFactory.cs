/*
 * Opens a local named-pipe connection to the service within a connect timeout and turns connection
 * failures into IpcClientException codes. After connecting, it asks the IIpcServerVerifier whether
 * the server end is trusted and returns the pipe only if it is. The caller then owns the pipe.
 */
using System.IO.Pipes;
using System.Security.Principal;
using ZalvaRa.Platform.Ipc;

namespace ZalvaRa.Ipc.Client;

public sealed class NamedPipeStreamFactory : IIpcStreamFactory
{
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(3);

    private readonly string _pipeName;
    private readonly IIpcServerVerifier _serverVerifier;
    private readonly TimeSpan _connectTimeout;

    public NamedPipeStreamFactory(string pipeName, IIpcServerVerifier serverVerifier, TimeSpan? connectTimeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentNullException.ThrowIfNull(serverVerifier);

        TimeSpan timeout = connectTimeout ?? DefaultConnectTimeout;
        // A zero or negative timeout is rejected, including one passed explicitly.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero, nameof(connectTimeout));

        _pipeName = pipeName;
        _serverVerifier = serverVerifier;
        _connectTimeout = timeout;
    }

    public string PipeName => _pipeName;

    public async Task<Stream> ConnectAsync(CancellationToken cancellationToken)
    {
        // "." names the local machine. Identification lets the server learn the client's identity
        // without acting as the client.
        var pipe = new NamedPipeClientStream(
            ".",
            _pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(_connectTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            // Every failure path disposes the pipe. Timeouts and I/O errors count as the service
            // being unavailable.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw IpcClientException.FromClientCode(IpcClientErrorCodes.ServiceUnavailable, ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw IpcClientException.FromClientCode(IpcClientErrorCodes.AccessDenied, ex);
        }
        catch
        {
            // Anything else, including cancellation, is rethrown unchanged.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // Verification happens only after connecting. An untrusted server's pipe is closed before
        // the exception is thrown.
        if (!_serverVerifier.IsTrustedServer(pipe))
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw IpcClientException.FromClientCode(IpcClientErrorCodes.ServerUntrusted);
        }
        return pipe;
    }
}
