using System.IO.Pipes;

namespace ZalvaRa.Platform.Ipc;

public interface IIpcConnection
{
    /// <summary>
    /// Identifies who is on the other end, so handlers can decide what to allow before acting.
    /// </summary>
    IpcPeer Peer { get; }

    /// <summary>
    /// Signalled when the remote endpoint disconnects or the transport fails, allowing handlers to distinguish
    /// orderly shutdown from disappearing work whose lifetime they own.
    /// </summary>
    CancellationToken Closed { get; }

    /// <summary>
    /// Sends a message outside the request and reply flow, for example an unprompted status update.
    /// </summary>
    Task SendAsync(IpcMessage message, CancellationToken cancellationToken);
}

public interface IIpcRequestHandler
{
    /// <summary>
    /// The returned message is the reply to this request; the connection stays open for more sends.
    /// </summary>
    Task<IpcMessage> HandleAsync(IpcMessage request, IIpcConnection connection, CancellationToken cancellationToken);
}

public interface IIpcServer
{
    Task RunAsync(IIpcRequestHandler handler, CancellationToken cancellationToken);
}

/// <summary>Verifies the identity a client is prepared to talk to before writing credentials.</summary>
public interface IIpcServerVerifier
{
    /// <summary>
    /// Checked on the connected pipe before any credential is written; false means the client must
    /// not send.
    /// </summary>
    bool IsTrustedServer(PipeStream pipe);
}
