/*
 * IpcSession is run over an in-memory duplex stream pair, with the server end given to the session
 * and the client end driven by IpcClient or by raw writes. The first test covers a request and its
 * reply, a server push reaching the client's StateChanged event, a handler exception answered as
 * an error without ending the session, and shutdown when the client goes away. The other two check
 * that an oversize frame header and a client that stays silent past the first timeout each end
 * RunAsync and cancel Closed.
 */
using System.Buffers.Binary;
using Microsoft.Extensions.Logging.Abstractions;
using ZalvaRa.Ipc;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Platform.Windows.Ipc;
using ZalvaRa.Tests;

namespace ZalvaRa.Platform.Windows.Tests;

public sealed class IpcSessionTests
{
    /// <summary>
    /// Shared by every test; the first test checks the connection exposes this exact instance.
    /// </summary>
    private static readonly IpcPeer Peer = new("S-1-5-21-1-2-3-1001", 77, false, true);

    [Fact]
    public async Task RequestsAreAnsweredAndPushesReachTheClient()
    {
        var (client, server) = InMemoryDuplexStream.CreatePair();
        var handler = new Handler();
        using var session = new IpcSession(server, Peer, NullLogger.Instance, IpcSessionTimeouts.Default, CancellationToken.None);
        var run = session.RunAsync(handler, CancellationToken.None);
        var ipc = IpcClient.FromStream(client);
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raised StateChanged.
        var pushed = new TaskCompletionSource<ServiceState>(TaskCreationOptions.RunContinuationsAsynchronously);
        ipc.StateChanged += (_, state) => pushed.TrySetResult(state);

        Assert.Equal("off", (await ipc.GetStateAsync(CancellationToken.None)).Status);
        Assert.Equal("off", (await ipc.SubscribeAsync(CancellationToken.None)).Status);
        // Both requests were handled on one connection object, so the distinct list has exactly
        // one entry.
        var connection = Assert.Single(handler.Connections.Distinct());
        Assert.Same(Peer, connection.Peer);
        // A push sent through the connection arrives at the client as the StateChanged event, not
        // as a reply.
        await connection.SendAsync(
            IpcMessages.Event("StateChanged", new ServiceState { Status = "connected" }, IpcJsonContext.Default.ServiceState),
            CancellationToken.None);
        Assert.Equal("connected", (await pushed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Status);

        // A request the handler fails on is answered, and the session goes on.
        var failure = await Assert.ThrowsAsync<IpcClientException>(() => ipc.SendAsync("Fail", null, CancellationToken.None));
        // The handler's InvalidOperationException reaches the client as an InternalError code, and
        // the next request still gets its normal reply.
        Assert.Equal(IpcErrorCodes.InternalError, failure.Code);
        Assert.Equal("off", (await ipc.GetStateAsync(CancellationToken.None)).Status);

        await ipc.DisposeAsync();
        // Disposing the client ends the stream, which lets RunAsync finish and cancels the
        // connection's Closed token.
        await run.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(connection.Closed.IsCancellationRequested);
    }

    [Fact]
    public async Task AnOversizeFrameEndsTheSession()
    {
        var (client, server) = InMemoryDuplexStream.CreatePair();
        using var session = new IpcSession(server, Peer, NullLogger.Instance, IpcSessionTimeouts.Default, CancellationToken.None);
        var run = session.RunAsync(new Handler(), CancellationToken.None);

        var header = new byte[IpcProtocol.HeaderBytes];
        // The header declares one byte more than the limit and no body follows, so the session has
        // to give up on the header alone.
        BinaryPrimitives.WriteUInt32LittleEndian(header, IpcProtocol.MaxFrameBytes + 1);
        await client.WriteAsync(header);

        await run.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(session.Closed.IsCancellationRequested);
    }

    [Fact]
    public async Task AClientThatNeverAsksIsDropped()
    {
        var (_, server) = InMemoryDuplexStream.CreatePair();
        using var session = new IpcSession(server, Peer, NullLogger.Instance,
            new IpcSessionTimeouts(TimeSpan.FromMilliseconds(50), TimeSpan.FromSeconds(5)), CancellationToken.None);

        await session.RunAsync(new Handler(), CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));

        Assert.True(session.Closed.IsCancellationRequested);
    }

    private sealed class Handler : IIpcRequestHandler
    {
        public List<IIpcConnection> Connections { get; } = [];

        public Task<IpcMessage> HandleAsync(IpcMessage request, IIpcConnection connection, CancellationToken cancellationToken)
        {
            Connections.Add(connection);
            // Records every connection it is called with; a "Fail" request throws out of
            // HandleAsync itself instead of returning a faulted task, and any other request is
            // answered under its correlation id.
            return request.Type == "Fail"
                ? throw new InvalidOperationException("The request failed.")
                : Task.FromResult(IpcMessages.Result(request.CorrelationId, new ServiceState { Status = "off" },
                    IpcJsonContext.Default.ServiceState));
        }
    }
}
