/*
 * Drives IpcClient over an in-memory duplex stream pair. The test plays the service, reading and
 * writing frames with IpcFrameCodec on its end. A test starts a client call without awaiting it,
 * reads the request frame it produced, and answers with a message matched by CorrelationId. Only
 * then does it await the client's task. One 10-second token bounds every read, write and wait, so
 * a missing frame fails the test instead of hanging it.
 */
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Tests;

namespace ZalvaRa.Ipc.Tests;

/// <summary>
/// IpcClient against a service end that reads and writes frames with the same codec.
/// </summary>
public sealed class IpcClientTests : IAsyncDisposable
{
    /// <summary>
    /// The timer starts at construction, so the 10 seconds cover the whole test, setup included.
    /// </summary>
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(10));
    private readonly InMemoryDuplexStream _service;
    private readonly IpcClient _client;

    public IpcClientTests()
    {
        (InMemoryDuplexStream client, _service) = InMemoryDuplexStream.CreatePair();
        // A constructor cannot await, so the connect is blocked on. The factory hands the client
        // its already-open half of the pair.
        _client = IpcClient.ConnectAsync(new StreamFactory(client)).GetAwaiter().GetResult();
    }

    private CancellationToken Token => _timeout.Token;

    [Fact]
    public async Task Hello_FirstRequestCarriesTheProtocolVersionAndGetsTheState()
    {
        // Not awaited yet: the task completes only after the service side below has answered.
        var reply = _client.GetStateAsync(Token);

        var request = await ReceiveAsync();
        // A request with no arguments still carries an empty JSON object as its payload.
        Assert.Equal((IpcProtocol.CurrentVersion, "GetState", "{}"), (request.ProtocolVersion, request.Type, Text(request)));
        Assert.NotEqual(0, request.CorrelationId);
        // Echoing the request's CorrelationId is what routes the result to this pending call.
        await SendAsync(IpcMessages.Result(request.CorrelationId, new ServiceState { Status = "connected" }, IpcJsonContext.Default.ServiceState));

        Assert.Equal("connected", (await reply).Status);
    }

    [Fact]
    public async Task Request_PayloadReachesTheServiceAndTheTypedReplyComesBack()
    {
        var reply = _client.GetTunnelAsync("office", Token);

        var request = await ReceiveAsync();
        Assert.Equal("GetTunnel", request.Type);
        // Reading the payload back and returning its id shows that the argument made the whole
        // trip to the service and back.
        Assert.True(IpcMessages.TryReadPayload(request, IpcJsonContext.Default.TunnelIdRequest, out var asked));
        await SendAsync(IpcMessages.Result(request.CorrelationId, new TunnelDetails { Id = asked.Id, DisplayName = "Office" }, IpcJsonContext.Default.TunnelDetails));

        var details = await reply;
        Assert.Equal(("office", "Office"), (details.Id, details.DisplayName));
    }

    [Fact]
    public async Task ErrorReply_ThrowsTheServiceCode()
    {
        var reply = _client.ConnectTunnelAsync("office", Token);

        var request = await ReceiveAsync();
        await SendAsync(IpcMessages.Error(request.CorrelationId, IpcErrorCodes.TunnelLocked));

        var exception = await Assert.ThrowsAsync<IpcClientException>(() => reply);
        Assert.Equal(IpcErrorCodes.TunnelLocked, exception.Code);
        // IsClientSide is false because the code came from the service. Compare ConnectionLost
        // below, which the client raises itself.
        Assert.False(exception.IsClientSide);
    }

    [Fact]
    public async Task PushedEvents_RaiseStateChangedAndEventLogged()
    {
        // Events come with no request, so TaskCompletionSource captures the first of each.
        // TrySetResult ignores any repeat event.
        var state = new TaskCompletionSource<ServiceState>();
        var logged = new TaskCompletionSource<JournalEvent>();
        _client.StateChanged += (_, value) => state.TrySetResult(value);
        _client.EventLogged += (_, value) => logged.TrySetResult(value);

        await SendAsync(IpcMessages.Event(IpcMessageTypes.StateChanged, new ServiceState { Status = "connecting" }, IpcJsonContext.Default.ServiceState));
        await SendAsync(IpcMessages.Event(IpcMessageTypes.EventLogged, new JournalEvent { Sequence = 7, At = DateTimeOffset.UnixEpoch, Code = JournalEventCodes.Connected }, IpcJsonContext.Default.JournalEvent));

        // WaitAsync bounds the wait, so a lost event fails the test instead of hanging it.
        Assert.Equal("connecting", (await state.Task.WaitAsync(Token)).Status);
        Assert.Equal(7, (await logged.Task.WaitAsync(Token)).Sequence);
    }

    [Fact]
    public async Task ReplyOfAnotherProtocolVersion_IsDropped()
    {
        var reply = _client.GetStateAsync(Token);

        var request = await ReceiveAsync();
        var stale = IpcMessages.Result(request.CorrelationId, new ServiceState { Status = "stale" }, IpcJsonContext.Default.ServiceState);
        // The copy differs only in its protocol version. The client drops it, so the call stays
        // pending until the current reply arrives.
        await SendAsync(stale with { ProtocolVersion = IpcProtocol.CurrentVersion - 1 });
        await SendAsync(IpcMessages.Result(request.CorrelationId, new ServiceState { Status = "current" }, IpcJsonContext.Default.ServiceState));

        Assert.Equal("current", (await reply).Status);
    }

    [Fact]
    public async Task ServiceClosingTheStream_FailsThePendingRequestAsConnectionLost()
    {
        var closed = new TaskCompletionSource();
        _client.Closed += (_, _) => closed.TrySetResult();
        var reply = _client.ListTunnelsAsync(Token);
        // The request is read off the wire first, so the call is surely pending when the stream
        // closes.
        await ReceiveAsync();

        // Closing the service end ends the client's reads. The pending call must then fail, Closed
        // must be raised, and IsConnected must turn false.
        await _service.DisposeAsync();

        var exception = await Assert.ThrowsAsync<IpcClientException>(() => reply);
        Assert.Equal(IpcClientErrorCodes.ConnectionLost, exception.Code);
        await closed.Task.WaitAsync(Token);
        Assert.False(_client.IsConnected);
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed first, then the service end, then the timeout source.
        await _client.DisposeAsync();
        await _service.DisposeAsync();
        _timeout.Dispose();
    }

    private async Task<IpcMessage> ReceiveAsync() =>
        await IpcFrameCodec.ReadAsync(_service, Token) ?? throw new EndOfStreamException();

    private Task SendAsync(IpcMessage message) => IpcFrameCodec.WriteAsync(_service, message, Token);

    /// <summary>
    /// Decodes the raw UTF-8 JSON payload bytes, so a test can compare the payload as text.
    /// </summary>
    private static string Text(IpcMessage message) => System.Text.Encoding.UTF8.GetString(message.PayloadUtf8Json.Span);

    /// <summary>
    /// Returns the same stream on every call, so the client can only ever reach the one test
    /// service.
    /// </summary>
    private sealed class StreamFactory(Stream stream) : IIpcStreamFactory
    {
        public Task<Stream> ConnectAsync(CancellationToken cancellationToken) => Task.FromResult(stream);
    }
}
