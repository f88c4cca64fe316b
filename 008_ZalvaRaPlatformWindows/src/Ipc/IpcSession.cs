using Microsoft.Extensions.Logging;
using ZalvaRa.Ipc;
using ZalvaRa.Platform.Ipc;

namespace ZalvaRa.Platform.Windows.Ipc;

/// <summary>
/// One client's connection: its requests are read and answered one at a time, and the service
/// pushes messages to it in between. Writes never interleave.
/// </summary>
/// <remarks>
/// A frame that breaks the protocol, a client that leaves or one that stops reading ends the
/// session; the owner of the stream then closes it.
/// </remarks>
public sealed partial class IpcSession : IIpcConnection, IDisposable
{
    private readonly Stream _stream;
    private readonly ILogger _logger;
    private readonly IpcSessionTimeouts _timeouts;
    private readonly CancellationTokenSource _closed;
    private readonly CancellationToken _closedToken;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <param name="stream">The connected stream; the caller keeps ownership of it.</param>
    /// <param name="peer">The client, as established before the session starts.</param>
    /// <param name="cancellationToken">Ends the session when the service stops.</param>
    public IpcSession(Stream stream, IpcPeer peer, ILogger logger, IpcSessionTimeouts timeouts,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(timeouts);
        _stream = stream;
        Peer = peer;
        _logger = logger;
        _timeouts = timeouts;
        _closed = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _closedToken = _closed.Token;
    }

    public IpcPeer Peer { get; }

    public CancellationToken Closed => _closedToken;

    /// <summary>Serves requests until the client leaves, breaks the protocol or the session is closed.</summary>
    public async Task RunAsync(IIpcRequestHandler handler, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(handler);
        using var stop = cancellationToken.Register(Close);
        var first = true;
        try
        {
            while (true)
            {
                IpcMessage? request;
                using (var wait = CancellationTokenSource.CreateLinkedTokenSource(_closedToken))
                {
                    if (first)
                    {
                        wait.CancelAfter(_timeouts.FirstRequest);
                    }

                    request = await IpcFrameCodec.ReadAsync(_stream, wait.Token).ConfigureAwait(false);
                }

                // A null frame is the client closing its end between two frames.
                if (request is null)
                {
                    return;
                }

                first = false;
                IpcMessage reply;
                try
                {
                    reply = await handler.HandleAsync(request, this, _closedToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (!_closedToken.IsCancellationRequested)
                {
                    // A failing request is answered, and the session serves the next one.
                    LogRequestFailed(_logger, request.Type, exception);
                    reply = IpcMessages.Error(request.CorrelationId, IpcErrorCodes.InternalError);
                }

                await SendAsync(reply, _closedToken).ConfigureAwait(false);
            }
        }
        catch (IpcFrameException exception)
        {
            // The stream is out of step after a bad frame: the client is told why, then dropped.
            LogFrameRefused(_logger, Peer.ProcessId, exception.Code);
            await TrySendAsync(IpcMessages.Error(0, exception.Code)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // The service stops, the client left, never asked anything or stopped reading.
        }
        finally
        {
            Close();
        }
    }

    /// <summary>Writes one message; a client that does not take it in time loses its session.</summary>
    /// <exception cref="IOException">The session is closed or the write failed.</exception>
    public async Task SendAsync(IpcMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        using var write = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _closedToken);
        write.CancelAfter(_timeouts.Write);
        try
        {
            await _writeLock.WaitAsync(write.Token).ConfigureAwait(false);
            try
            {
                await IpcFrameCodec.WriteAsync(_stream, message, write.Token).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A frame cut short leaves the stream out of step, so the session ends with it.
            Close();
            throw new IOException("The session is closed or its client stopped reading.", exception);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            Close();
            throw new IOException("The session is closed.", exception);
        }
    }

    public void Dispose()
    {
        Close();
        _closed.Dispose();
        _writeLock.Dispose();
    }

    private void Close()
    {
        try
        {
            _closed.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task TrySendAsync(IpcMessage message)
    {
        try
        {
            await SendAsync(message, CancellationToken.None).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "IPC request {RequestType} failed.")]
    private static partial void LogRequestFailed(ILogger logger, string requestType, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Pipe client {ProcessId} sent a refused frame ({Code}): session closed.")]
    private static partial void LogFrameRefused(ILogger logger, int processId, string code);
}
