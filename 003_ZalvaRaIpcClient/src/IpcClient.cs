/*
 * Multiplexes request/reply calls and pushed notifications over one duplex stream to the service.
 * Each SendAsync call takes a nonzero correlation id, registers a completion in _pending, writes
 * its frame under _writeLock and then waits. The background ReadLoopAsync, started by the
 * constructor, decodes frames; Dispatch completes the matching waiter or, for id 0, raises
 * StateChanged or EventLogged. The typed methods wrap SendAsync and move data through
 * source-generated JSON metadata. When the read loop ends or DisposeAsync runs, MarkClosed sets
 * _closed once, fails every pending call with ConnectionLost and raises Closed.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization.Metadata;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Ipc;

namespace ZalvaRa.Ipc.Client;

public sealed class IpcClient : IAsyncDisposable
{
    /// <summary>
    /// Stamped on every outgoing request; Dispatch drops incoming frames that carry any other
    /// version.
    /// </summary>
    private const int ProtocolVersion = 3;

    private readonly Stream _stream;
    private readonly Task _readLoop;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Waiters keyed by correlation id. SendAsync adds an entry before its frame is written and
    /// removes it in a finally block, however the call ends.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<IpcMessage>> _pending = new();
    /// <summary>
    /// Cancelled by DisposeAsync. Its token stops the read loop and is linked into every write, so
    /// disposal also aborts writes in flight.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Raw counter behind NextId. Only Interlocked changes it, so concurrent callers get distinct
    /// values until it wraps.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// 0 while open, 1 once MarkClosed has run. It is never reset, so a closed client cannot be
    /// reused.
    /// </summary>
    private int _closed;

    private IpcClient(Stream stream)
    {
        _stream = stream;
        // Reading starts at once, before the caller can subscribe. A notification that arrives
        // earlier finds no handler and is lost.
        _readLoop = Task.Run(() => ReadLoopAsync(_lifetime.Token));
    }

    public event EventHandler<ServiceState>? StateChanged;

    public event EventHandler<JournalEvent>? EventLogged;

    public event EventHandler? Closed;

    public bool IsConnected => Volatile.Read(in _closed) == 0;

    public static async Task<IpcClient> ConnectAsync(IIpcStreamFactory factory, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // From here on the client owns the factory's stream, and DisposeAsync disposes it.
        return new IpcClient(await factory.ConnectAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Wraps a pre-established stream without creating a connection.
    /// </summary>
    public static IpcClient FromStream(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        return new IpcClient(stream);
    }

    public Task<ServiceState> GetStateAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("GetState", IpcJsonContext.Default.ServiceState, cancellationToken);
    }

    public Task<ServiceState> SubscribeAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("Subscribe", IpcJsonContext.Default.ServiceState, cancellationToken);
    }

    public Task<TunnelList> ListTunnelsAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("ListTunnels", IpcJsonContext.Default.TunnelList, cancellationToken);
    }

    public Task<TunnelDetails> GetTunnelAsync(string id, CancellationToken cancellationToken)
    {
        // IdRequest is evaluated before RequestAsync runs, so a blank id throws ArgumentException
        // synchronously and nothing is sent.
        return RequestAsync("GetTunnel", IdRequest(id), IpcJsonContext.Default.TunnelIdRequest, IpcJsonContext.Default.TunnelDetails, cancellationToken);
    }

    public Task<TunnelDetails> SaveTunnelAsync(SaveTunnelRequest request, CancellationToken cancellationToken)
    {
        return RequestAsync("SaveTunnel", request, IpcJsonContext.Default.SaveTunnelRequest, IpcJsonContext.Default.TunnelDetails, cancellationToken);
    }

    public Task<TunnelDetails> ImportTunnelAsync(ImportTunnelRequest request, CancellationToken cancellationToken)
    {
        return RequestAsync("ImportTunnel", request, IpcJsonContext.Default.ImportTunnelRequest, IpcJsonContext.Default.TunnelDetails, cancellationToken);
    }

    public Task<PackageReport> ImportPackageAsync(PackageRequest request, CancellationToken cancellationToken)
    {
        return RequestAsync("ImportPackage", request, IpcJsonContext.Default.PackageRequest, IpcJsonContext.Default.PackageReport, cancellationToken);
    }

    public Task<ProfileResult> ImportInstallKeyAsync(InstallKeyRequest request, CancellationToken cancellationToken)
    {
        return RequestAsync("ImportInstallKey", request, IpcJsonContext.Default.InstallKeyRequest, IpcJsonContext.Default.ProfileResult, cancellationToken);
    }

    public Task<ProfileResult> UpdateProfileAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("UpdateProfile", IpcJsonContext.Default.ProfileResult, cancellationToken);
    }

    public Task<ProfileResult> ApplyProfileUpdateAsync(ApplyProfileUpdateRequest request, CancellationToken cancellationToken)
    {
        return RequestAsync("ApplyProfileUpdate", request, IpcJsonContext.Default.ApplyProfileUpdateRequest, IpcJsonContext.Default.ProfileResult, cancellationToken);
    }

    public Task<ServiceState> SyncDeviceAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("SyncDevice", IpcJsonContext.Default.ServiceState, cancellationToken);
    }

    public Task<DiagnosticsReceipt> SendDiagnosticsAsync(DiagnosticsRequest request, CancellationToken cancellationToken)
    {
        return RequestAsync("SendDiagnostics", request, IpcJsonContext.Default.DiagnosticsRequest, IpcJsonContext.Default.DiagnosticsReceipt, cancellationToken);
    }

    public Task<PackageReport> VerifyPackageAsync(PackageRequest request, CancellationToken cancellationToken)
    {
        return RequestAsync("VerifyPackage", request, IpcJsonContext.Default.PackageRequest, IpcJsonContext.Default.PackageReport, cancellationToken);
    }

    public Task<TunnelList> DeleteTunnelAsync(string id, CancellationToken cancellationToken)
    {
        return RequestAsync("DeleteTunnel", IdRequest(id), IpcJsonContext.Default.TunnelIdRequest, IpcJsonContext.Default.TunnelList, cancellationToken);
    }

    public Task<ServiceState> ConnectTunnelAsync(string id, CancellationToken cancellationToken)
    {
        return RequestAsync("Connect", IdRequest(id), IpcJsonContext.Default.TunnelIdRequest, IpcJsonContext.Default.ServiceState, cancellationToken);
    }

    public Task<ServiceState> DisconnectTunnelAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("Disconnect", IpcJsonContext.Default.ServiceState, cancellationToken);
    }

    public Task<UpdateStatus> GetUpdateStatusAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("GetUpdateStatus", IpcJsonContext.Default.UpdateStatus, cancellationToken);
    }

    public Task<UpdateStatus> CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("CheckForUpdates", IpcJsonContext.Default.UpdateStatus, cancellationToken);
    }

    public Task<UpdateStatus> InstallUpdateAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("InstallUpdate", IpcJsonContext.Default.UpdateStatus, cancellationToken);
    }

    public Task<SessionList> GetSessionsAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("GetSessions", IpcJsonContext.Default.SessionList, cancellationToken);
    }

    public Task<EventList> GetEventsAsync(EventListRequest? request, CancellationToken cancellationToken)
    {
        // A null filter is sent as a default EventListRequest rather than as an empty body.
        return RequestAsync("GetEvents", request ?? new EventListRequest(), IpcJsonContext.Default.EventListRequest, IpcJsonContext.Default.EventList, cancellationToken);
    }

    public Task<MachineSettings> GetSettingsAsync(CancellationToken cancellationToken)
    {
        return RequestAsync("GetSettings", IpcJsonContext.Default.MachineSettings, cancellationToken);
    }

    public Task<MachineSettings> SaveSettingsAsync(SaveSettingsRequest request, CancellationToken cancellationToken)
    {
        return RequestAsync("SaveSettings", request, IpcJsonContext.Default.SaveSettingsRequest, IpcJsonContext.Default.MachineSettings, cancellationToken);
    }

    public async Task<IpcMessage> SendAsync(string type, byte[]? payloadUtf8Json, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        // With no payload the body is a fresh "{}" array, so the zeroing below never touches a
        // shared literal. A caller-supplied array is wiped in place, so the caller must not rely
        // on its contents afterwards.
        byte[] payload = payloadUtf8Json ?? "{}"u8.ToArray();
        try
        {
            ThrowIfClosed();
            int id = NextId();
            // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the read
            // loop thread that completes this source, so one slow caller cannot stall reading.
            var completion = new TaskCompletionSource<IpcMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before writing, so a reply that arrives before WriteAsync returns still
            // finds its waiter.
            _pending[id] = completion;
            try
            {
                // Checked again after registering. If MarkClosed ran between the first check and
                // the registration, its sweep missed this entry, and only the caller's token would
                // end the wait.
                ThrowIfClosed();
                var request = new IpcMessage(ProtocolVersion, type, id, payload);
                // The write is abandoned if either the caller cancels or the client is disposed.
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token))
                {
                    // Only one frame is written at a time; concurrent writers would interleave the
                    // bytes of different frames.
                    await _writeLock.WaitAsync(linked.Token).ConfigureAwait(false);
                    try
                    {
                        await IpcFrameCodec.WriteAsync(_stream, request, linked.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is IOException or ObjectDisposedException)
                    {
                        throw IpcClientException.FromClientCode(IpcClientErrorCodes.ConnectionLost, ex);
                    }
                    catch (OperationCanceledException ex) when (_lifetime.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                    {
                        throw IpcClientException.FromClientCode(IpcClientErrorCodes.ConnectionLost, ex);
                    }
                    finally
                    {
                        _writeLock.Release();
                    }
                }
                // Wipes the request body as soon as it has been written, rather than waiting for
                // the reply.
                CryptographicOperations.ZeroMemory(payload);
                // Only the caller's token bounds this wait. If the connection drops, MarkClosed
                // fails the completion with ConnectionLost.
                IpcMessage response = await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                // A service refusal comes back as an Error frame. Its IpcError becomes an
                // IpcClientException with IsClientSide false.
                if (response.Type == "Error")
                {
                    throw new IpcClientException(ReadError(response));
                }
                return response;
            }
            finally
            {
                // Because the entry is removed on every exit, a late reply for this id finds no
                // waiter, and Dispatch wipes its payload.
                _pending.TryRemove(id, out _);
            }
        }
        finally
        {
            // Runs again here so the buffer is wiped even when a check or the write above threw.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first aborts writes in flight and signals the read loop. Disposing the stream
        // next makes further stream use fail, so the loop awaited below can finish.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        await _stream.DisposeAsync().ConfigureAwait(false);
        try
        {
            await _readLoop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        // MarkClosed acts only once, so this call has no further effect if the read loop's finally
        // already ran it.
        MarkClosed();
        _lifetime.Dispose();
        _writeLock.Dispose();
    }

    private static TunnelIdRequest IdRequest(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return new TunnelIdRequest { Id = id };
    }

    /// <summary>
    /// A malformed Error frame still yields an error, coded InvalidResponse, so the caller gets an
    /// exception either way.
    /// </summary>
    private static IpcError ReadError(IpcMessage response)
    {
        return IpcMessages.TryReadPayload(response, IpcJsonContext.Default.IpcError, out IpcError? error)
            ? error
            : new IpcError { Code = IpcClientErrorCodes.InvalidResponse };
    }

    /// <summary>
    /// A payload that TryReadPayload rejects becomes a client-side InvalidResponse exception
    /// instead of a null result.
    /// </summary>
    private static T ReadResult<T>(IpcMessage response, JsonTypeInfo<T> typeInfo)
        where T : class
    {
        return IpcMessages.TryReadPayload(response, typeInfo, out T? value)
            ? value
            : throw IpcClientException.FromClientCode(IpcClientErrorCodes.InvalidResponse);
    }

    private async Task<TResponse> RequestAsync<TResponse>(string type, JsonTypeInfo<TResponse> responseType, CancellationToken cancellationToken)
        where TResponse : class
    {
        IpcMessage response = await SendAsync(type, null, cancellationToken).ConfigureAwait(false);
        return ReadResult(response, responseType);
    }

    private async Task<TResponse> RequestAsync<TRequest, TResponse>(string type, TRequest payload, JsonTypeInfo<TRequest> requestType, JsonTypeInfo<TResponse> responseType, CancellationToken cancellationToken)
        where TResponse : class
    {
        ArgumentNullException.ThrowIfNull(payload);
        // SendAsync zeroes this array once the frame has been written.
        byte[] jsonBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload, requestType);
        IpcMessage response = await SendAsync(type, jsonBytes, cancellationToken).ConfigureAwait(false);
        return ReadResult(response, responseType);
    }

    private int NextId()
    {
        // Masking clears the sign bit so ids stay positive. When the counter wraps from
        // int.MaxValue to int.MinValue, the mask gives 0, which marks notifications, so one more
        // increment is taken and yields 1.
        int id = Interlocked.Increment(ref _nextId) & int.MaxValue;
        return id != 0 ? id : (Interlocked.Increment(ref _nextId) & int.MaxValue);
    }

    private void ThrowIfClosed()
    {
        if (!IsConnected)
        {
            throw IpcClientException.FromClientCode(IpcClientErrorCodes.ConnectionLost);
        }
    }

    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The loop ends on cancellation, at end of stream (ReadAsync returns null) or on one
            // of the filtered exceptions. Every exit passes through MarkClosed.
            while (!cancellationToken.IsCancellationRequested)
            {
                IpcMessage? message = await IpcFrameCodec.ReadAsync(_stream, cancellationToken).ConfigureAwait(false);
                if (message is null)
                {
                    break;
                }
                // Dispatch and the event handlers it invokes run on this loop, so a slow handler
                // delays all later replies.
                Dispatch(message);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException or IpcFrameException)
        {
        }
        finally
        {
            MarkClosed();
        }
    }

    /// <summary>
    /// Routes one decoded frame: correlation id 0 marks a pushed notification, and any other id
    /// marks a reply to a waiting SendAsync call.
    /// </summary>
    private void Dispatch(IpcMessage message)
    {
        // Frames of another protocol version are dropped silently. Any waiter for them stays
        // pending until its caller cancels or the connection closes.
        if (message.ProtocolVersion != ProtocolVersion)
        {
            return;
        }
        if (message.CorrelationId == 0)
        {
            // A notification with an unknown type or an unreadable payload is ignored.
            if (message.Type == "StateChanged" && IpcMessages.TryReadPayload(message, IpcJsonContext.Default.ServiceState, out ServiceState? state))
            {
                RaiseStateChanged(state);
            }
            else if (message.Type == "EventLogged"
                && IpcMessages.TryReadPayload(message, IpcJsonContext.Default.JournalEvent, out JournalEvent? entry))
            {
                RaiseEventLogged(entry);
            }
            return;
        }
        // Only Result and Error frames complete a waiter. TrySetResult simply returns false if
        // MarkClosed has already failed that waiter.
        if ((message.Type == "Result" || message.Type == "Error") && _pending.TryGetValue(message.CorrelationId, out TaskCompletionSource<IpcMessage>? pending))
        {
            pending.TrySetResult(message);
            return;
        }
        // Frames that reach no one, such as late or unmatched replies and other types with a
        // nonzero id, have their payload bytes zeroed when those bytes are backed by an array.
        if (MemoryMarshal.TryGetArray(message.PayloadUtf8Json, out ArraySegment<byte> segment))
        {
            CryptographicOperations.ZeroMemory(segment.AsSpan());
        }
    }

    private void RaiseStateChanged(ServiceState state)
    {
        // Handler exceptions are swallowed so one faulty subscriber cannot escape Dispatch, end
        // the read loop and close the connection.
        try
        {
            StateChanged?.Invoke(this, state);
        }
        catch (Exception)
        {
        }
    }

    private void RaiseEventLogged(JournalEvent entry)
    {
        try
        {
            EventLogged?.Invoke(this, entry);
        }
        catch (Exception)
        {
        }
    }

    private void MarkClosed()
    {
        // Exchange lets only the first caller, the read loop or DisposeAsync, fail the waiters and
        // raise Closed.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }
        foreach (KeyValuePair<int, TaskCompletionSource<IpcMessage>> item in _pending)
        {
            // Every call still waiting fails with ConnectionLost. Each entry is removed by its own
            // SendAsync finally block, not here.
            item.Value.TrySetException(IpcClientException.FromClientCode(IpcClientErrorCodes.ConnectionLost));
        }
        try
        {
            // Closed fires at most once, on whichever thread got here first, and exceptions from
            // its handlers are swallowed.
            Closed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
        }
    }
}
