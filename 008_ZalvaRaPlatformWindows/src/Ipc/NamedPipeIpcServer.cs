using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Security.AccessControl;
using Microsoft.Extensions.Logging;
using ZalvaRa.Platform.Ipc;

namespace ZalvaRa.Platform.Windows.Ipc;

/// <summary>Listens on the service pipe and serves one session per client.</summary>
/// <remarks>
///     Several instances listen at once: while one serves a session, the next
///     accepts, so a client is served immediately instead of finding the pipe busy. The number of
///     concurrent sessions is bounded globally and per user, since the pipe is
///     reachable from every local account. A failure of a session never stops the listener.
/// </remarks>
public sealed partial class NamedPipeIpcServer : IIpcServer
{
    /// <summary>The default global bound on concurrent sessions.</summary>
    public const int DefaultMaxConnections = 16;

    /// <summary>The default bound on concurrent sessions per user.</summary>
    public const int DefaultMaxConnectionsPerUser = 8;

    private readonly string _pipeName;
    private readonly ICallerIdentityResolver _resolver;
    private readonly ILogger<NamedPipeIpcServer> _logger;
    private readonly NamedPipeIpcServerLimits _limits;
    private readonly Func<PipeSecurity?> _security;
    private readonly Func<PipeStream, bool> _isOwnInstance;
    /// <summary>
    /// Keys compare case-insensitively, so one user appearing with differently cased identifiers
    /// still shares a single quota.
    /// </summary>
    private readonly Dictionary<string, int> _sessionsPerUser =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _quotaLock = new();
    private int _sessions;
    private int _liveInstances;

    /// <param name="maxConnections">The global bound on concurrent sessions.</param>
    /// <param name="maxConnectionsPerUser">The bound on concurrent sessions of one user.</param>
    public NamedPipeIpcServer(string pipeName, ICallerIdentityResolver resolver,
        ILogger<NamedPipeIpcServer> logger,
        int maxConnections = DefaultMaxConnections,
        int maxConnectionsPerUser = DefaultMaxConnectionsPerUser)
        : this(pipeName, resolver, logger,
            NamedPipeIpcServerLimits.Default with
            {
                MaxConnections = maxConnections,
                MaxConnectionsPerUser = maxConnectionsPerUser
            },
            PipeSecurityFactory.Create,
            // A squatting process must not serve a single byte: an instance is kept
            // only if its verdict matches the expected pipe owner (SYSTEM or Administrators),
            // otherwise it is discarded and another is created.
            pipe => ServicePipeServerVerifier.IsTrustedOwner(
                ServicePipeServerVerifier.ReadOwner(pipe)))
    {
    }

    /// <summary>Builds a server with explicit limits, security and ownership verification.</summary>
    internal NamedPipeIpcServer(string pipeName, ICallerIdentityResolver resolver,
        ILogger<NamedPipeIpcServer> logger, NamedPipeIpcServerLimits limits,
        Func<PipeSecurity?> security, Func<PipeStream, bool> isOwnInstance)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(limits);
        ArgumentNullException.ThrowIfNull(security);
        ArgumentNullException.ThrowIfNull(isOwnInstance);
        // Both bounds must be at least 1. A zero bound would refuse every client.
        ArgumentOutOfRangeException.ThrowIfLessThan(limits.MaxConnections, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(limits.MaxConnectionsPerUser, 1);

        _pipeName = pipeName;
        _resolver = resolver;
        _logger = logger;
        _limits = limits;
        _security = security;
        _isOwnInstance = isOwnInstance;
    }

    /// <inheritdoc />
    public async Task RunAsync(IIpcRequestHandler handler, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(handler);

        // Holds the tasks of the sessions in flight so shutdown can wait for them.
        var sessions = new List<Task>();
        NamedPipeServerStream? listener = null;
        LogListening(_logger, _pipeName);

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // `listener` is null after a failed wait, and also when no replacement could be
                // created after an accept. In both cases creation blocks here with backoff until
                // an instance exists or cancellation stops it.
                listener ??= await CreateListenerAsync(cancellationToken).ConfigureAwait(false);

                // The wait and the hand-over are guarded separately: disposing an instance must
                // never throw a second time, and the listener must always end up replenished.
                NamedPipeServerStream accepted;
                try
                {
                    await listener.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (IOException exception)
                {
                    // A wait that fails with IOException drops only this instance. The loop
                    // creates a fresh one on the next pass.
                    LogSessionFailed(_logger, exception.GetType().Name);
                    await ReleaseInstanceAsync(listener).ConfigureAwait(false);
                    listener = null;
                    continue;
                }

                // The connected instance is detached from `listener` before a replacement is made,
                // so the finally block can never dispose an instance that a session now owns.
                accepted = listener;
                listener = null;
                // From this point every path hands over to a listener or releases the instance;
                // no path leaves the method with the instance unowned.
                listener = TryCreateInstance(firstInstance: false);

                // The replacement listener already exists at this point, so a refusal here only
                // drops this client and the server keeps accepting.
                if (!TryReserveSession())
                {
                    LogQuotaReached(_logger);
                    await ReleaseInstanceAsync(accepted).ConfigureAwait(false);
                    continue;
                }

                // Forget the sessions that already ended, so a long-running listener does not
                // grow without end and keeps only the in-flight ones.
                sessions.RemoveAll(task => task.IsCompleted);
                // The task is kept rather than awaited. ServeAsync catches session failures
                // itself, so the drain below is not cut short by one broken session.
                sessions.Add(ServeAsync(accepted, handler, cancellationToken));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Orderly shutdown: no new client is accepted, the sessions in flight run to their end.
        }
        finally
        {
            // Only the instance still waiting for a client is released here. Instances handed to
            // ServeAsync are released by their own session.
            if (listener is not null)
            {
                await ReleaseInstanceAsync(listener).ConfigureAwait(false);
            }
        }

        // Drain: the sessions in flight end before this returns.
        await Task.WhenAll(sessions).ConfigureAwait(false);
    }

    private async Task<NamedPipeServerStream> CreateListenerAsync(CancellationToken cancellationToken)
    {
        // The first instance of the name is always created with `FirstPipeInstance`, so the
        // creation fails if another process already holds the name.
        // Once a trusted instance exists, adding one must never mean taking the name over.
        // Retried with backoff: the service's supervisor is what ultimately brings the
        // listener back; the loop-level backoff complements it for the listener's own lifetime.
        var delay = _limits.InitialRetryDelay;
        while (true)
        {
            // The name is requested with FirstPipeInstance only while this server holds no
            // instance at all, counting instances still serving sessions. If every instance has
            // been released, a process that grabbed the name in between makes creation fail
            // instead of silently sharing it.
            var instance = TryCreateInstance(firstInstance: Volatile.Read(ref _liveInstances) == 0);
            if (instance is not null)
            {
                return instance;
            }

            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            // The delay doubles per failed attempt and is capped: with the defaults 1s, 2s, 4s,
            // 8s, 16s, then 30s for every later attempt. It starts over at the initial delay on
            // each call, so a recovered pipe does not inherit an old long wait.
            delay = TimeSpan.FromTicks(
                Math.Min(delay.Ticks * 2, _limits.MaxRetryDelay.Ticks));
        }
    }

    private NamedPipeServerStream? TryCreateInstance(bool firstInstance)
    {
        NamedPipeServerStream instance;
        try
        {
            var options = PipeOptions.Asynchronous |
                          (firstInstance ? PipeOptions.FirstPipeInstance : PipeOptions.None);
            // A null security descriptor falls back to the constructor without an explicit ACL.
            var security = _security();
            instance = security is null
                ? new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, options)
                : NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, options, 0, 0, security);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Another process may hold the name; the caller backs off and retries,
            // so the listener is never down for good.
            LogCreateFailed(_logger, _pipeName, firstInstance, exception.GetType().Name);
            return null;
        }

        // The count is taken before the check: no path may leave it unbalanced with the instance.
        Interlocked.Increment(ref _liveInstances);
        bool own;
        try
        {
            own = _isOwnInstance(instance);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception)
        {
            // A verification that cannot complete counts as foreign, so an unreadable owner never
            // leads to an equipped instance.
            own = false;
        }

        if (!own)
        {
            // The name is held by something that is not the service: the instance
            // is discarded and another one is created. It must never be equipped.
            LogForeignInstance(_logger, _pipeName);
            // The synchronous release balances the increment taken before the check, keeping
            // `_liveInstances` accurate for the FirstPipeInstance decision.
            ReleaseInstance(instance);
            return null;
        }

        return instance;
    }

    private bool TryReserveSession()
    {
        // Increment-then-check is atomic, so no two accepts can overrun the bound together.
        if (Interlocked.Increment(ref _sessions) <= _limits.MaxConnections)
        {
            return true;
        }

        // A failed reservation undoes its own increment, so `_sessions` only ever counts sessions
        // that were actually admitted.
        Interlocked.Decrement(ref _sessions);
        return false;
    }

    private bool TryReserveUser(string userId)
    {
        // The read and the write of the per-user count form one step under the lock. Concurrent
        // sessions of one user therefore cannot both pass at the last free slot.
        lock (_quotaLock)
        {
            var current = _sessionsPerUser.GetValueOrDefault(userId);
            if (current >= _limits.MaxConnectionsPerUser)
            {
                return false;
            }

            _sessionsPerUser[userId] = current + 1;
            return true;
        }
    }

    private void ReleaseUser(string userId)
    {
        lock (_quotaLock)
        {
            // A missing entry gives -1 and is treated like zero. Entries are removed at zero, so
            // the dictionary holds only users with sessions in flight.
            var remaining = _sessionsPerUser.GetValueOrDefault(userId) - 1;
            if (remaining <= 0)
            {
                _sessionsPerUser.Remove(userId);
            }
            else
            {
                _sessionsPerUser[userId] = remaining;
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, IIpcRequestHandler handler,
        CancellationToken cancellationToken)
    {
        // Yields so the accept loop gets control back before the caller is resolved. Resolve is
        // synchronous and would otherwise hold up the next accept.
        await Task.Yield();
        string? reservedUser = null;
        try
        {
            // A client that cannot be identified or whose user is over quota is refused with
            // the pipe simply closing.
            try
            {
                var resolved = _resolver.Resolve(pipe);
                if (resolved is null)
                {
                    // An unresolved caller is dropped. The finally block still frees the pipe and
                    // the global slot, and no per-user count is touched.
                    return;
                }

                if (!TryReserveUser(resolved.UserId))
                {
                    LogUserQuotaReached(_logger, resolved.ProcessId);
                    return;
                }

                // Recorded only after a successful reservation, so the finally block never
                // releases a quota that was not taken.
                reservedUser = resolved.UserId;
                LogClientConnected(_logger, resolved.ProcessId, resolved.IsAdministrator, resolved.IsInteractive);
                using var session = new IpcSession(pipe, resolved, _logger, _limits.Session, cancellationToken);
                await session.RunAsync(handler, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // One broken session must never stop the listener serving the next client.
                LogSessionFailed(_logger, exception.GetType().Name);
            }
        }
        finally
        {
            // The quota is a live count: a user that reconnects must be served again.
            if (reservedUser is not null)
            {
                ReleaseUser(reservedUser);
            }

            await ReleaseInstanceAsync(pipe).ConfigureAwait(false);
            // The global slot is freed only after the pipe is disposed. The count therefore never
            // drops while the instance is still open.
            Interlocked.Decrement(ref _sessions);
        }
    }

    private void ReleaseInstance(NamedPipeServerStream pipe)
    {
        pipe.Dispose();
        // The count drops only after disposal, so the name is never assumed free while the handle
        // is still open.
        Interlocked.Decrement(ref _liveInstances);
    }

    private async Task ReleaseInstanceAsync(NamedPipeServerStream pipe)
    {
        await pipe.DisposeAsync().ConfigureAwait(false);
        Interlocked.Decrement(ref _liveInstances);
    }

    // LoggerMessage source generation: no concatenated allocation, no string/template mismatch.
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Listening on pipe {PipeName}.")]
    private static partial void LogListening(ILogger logger, string pipeName);

    [LoggerMessage(Level = LogLevel.Debug,
        Message = "Pipe client {ProcessId} connected (administrator: {IsAdministrator}, interactive: {IsInteractive}).")]
    private static partial void LogClientConnected(ILogger logger, int processId,
        bool isAdministrator, bool isInteractive);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Pipe session ended with {ExceptionType}.")]
    private static partial void LogSessionFailed(ILogger logger, string exceptionType);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Pipe connection refused: the session quota is reached.")]
    private static partial void LogQuotaReached(ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Pipe connection of process {ProcessId} refused: the quota of its user is reached.")]
    private static partial void LogUserQuotaReached(ILogger logger, int processId);

    [LoggerMessage(Level = LogLevel.Error,
        Message = "Pipe {PipeName} could not be created (first instance: {FirstInstance}, {ExceptionType}); another process may hold the name. Retrying.")]
    private static partial void LogCreateFailed(ILogger logger, string pipeName, bool firstInstance, string exceptionType);

    [LoggerMessage(Level = LogLevel.Error,
        Message = "Pipe {PipeName} belongs to another owner than SYSTEM or Administrators (squatting); instance discarded. Retrying.")]
    private static partial void LogForeignInstance(ILogger logger, string pipeName);
}
