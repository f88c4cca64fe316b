using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Policy;

/// <summary>
/// <see cref="ITunnelPolicyProvider"/> backed by <see cref="IPolicyStore"/>. Tunnel access is
/// checked on every caller operation, so resolving the policy is cached behind a stamp of the
/// managed files: a change re-resolves on the next check, and <see cref="MaxAge"/> bounds the
/// age of a cached result regardless.
/// </summary>
public sealed partial class TunnelPolicyProvider : ITunnelPolicyProvider, IDisposable
{
    /// <summary>Longest a cached policy survives without being checked again.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(30);

    private readonly IPolicyStore _store;
    private readonly TimeProvider _time;
    private readonly ILogger<TunnelPolicyProvider> _logger;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private PolicySnapshot _current = PolicySnapshot.Default;
    private DateTimeOffset _resolvedAt = DateTimeOffset.MinValue;
    private string? _stamp;

    public TunnelPolicyProvider(IPolicyStore store, TimeProvider time, ILogger<TunnelPolicyProvider> logger)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);
        _store = store;
        _time = time;
        _logger = logger;
    }

    public event EventHandler<PolicySnapshot>? Changed;

    public PolicySnapshot Current => Volatile.Read(ref _current);

    public void Invalidate() => Volatile.Write(ref _stamp, null);

    /// <inheritdoc />
    public async Task<PolicySnapshot> RefreshAsync(CancellationToken cancellationToken)
    {
        // Serializes refreshes so that a resolution, serial recording and snapshot swap run as one
        // unit and two concurrent refreshes cannot interleave their writes to _current,
        // _resolvedAt and _stamp.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A cached result stands while the policy files are unchanged and it is younger than
            // MaxAge; Invalidate clears the stamp, so the next refresh resolves again.
            if (_stamp is not null && _time.GetUtcNow() - _resolvedAt < MaxAge && _stamp == SafeStamp())
            {
                return _current;
            }

            // The identity update reads the persisted state through the same store path that
            // writes it, so the last accepted serial seen here is the one a concurrent writer
            // left.
            var state = await _store.UpdateStateAsync(c => c, cancellationToken).ConfigureAwait(false);
            var resolved = Resolve(state, _time.GetUtcNow());

            // Only an accepted policy that carries a serial raises the floor; a refused or
            // serial-less policy leaves the recorded serial untouched.
            if (resolved.Error is null && resolved.Policy.Serial is { } serial)
            {
                await RecordSerialAsync(serial, resolved.Source, cancellationToken).ConfigureAwait(false);
            }
            else if (resolved.Error is { } code)
            {
                LogPolicyRefused(_logger, code, resolved.Detail ?? string.Empty);
            }

            var snapshot = new PolicySnapshot(resolved, state.RemoteRefreshedAt, state.RemoteFailedAt is not null);
            // Changed is raised only when the rules a caller can observe differ, so re-resolving
            // an unchanged document stays silent.
            var raise = !ReferenceEquals(snapshot, _current) && !SameRules(snapshot.Policy, _current.Policy);

            _current = snapshot;
            // A refused resolution gets MinValue, so its cached result never counts as fresh.
            _resolvedAt = resolved.Error is null ? _time.GetUtcNow() : DateTimeOffset.MinValue;
            // Taken after resolving, so a file change made during resolution shows up as a stamp
            // mismatch on the next check.
            _stamp = SafeStamp();

            if (raise)
            {
                // Raised while the gate is still held, so a handler that awaits RefreshAsync on
                // the same provider would wait on itself.
                Changed?.Invoke(this, snapshot);
            }
            return snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();

    private async Task RecordSerialAsync(long serial, string source, CancellationToken cancellationToken)
    {
        try
        {
            // Compare-and-raise inside the store update keeps the serial monotonic. With 7
            // recorded, accepting 5 leaves 7, and accepting 9 writes 9.
            await _store.UpdateStateAsync(
                current => current.LastAcceptedSerial is { } last && last >= serial
                    ? current
                    : current with { LastAcceptedSerial = serial },
                cancellationToken).ConfigureAwait(false);
            LogSerialAccepted(_logger, serial, source);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // A failed write is logged, not thrown, so the policy just resolved still applies.
            // Only the floor against older policies is not raised this time.
            LogSerialNotRecorded(_logger, serial, ex.GetType().Name);
        }
    }

    private ResolvedPolicy Resolve(PolicyStateRecord state, DateTimeOffset now)
    {
        try
        {
            var trust = _store.ReadTrust();
            var local = _store.ReadLocal();
            // The remote token is read only when a policy URL is configured; reading it
            // unconditionally would turn a corrupt token into a refusal even on a device that
            // never uses remote policy.
            var remote = trust.PolicyUrl is null ? null : _store.ReadRemoteToken();
            // The recorded serial is passed in so the resolver can refuse a policy older than one
            // already accepted.
            return PolicyResolver.Resolve(
                trust, local, remote, state.LastAcceptedSerial, now);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // An unreadable managed trust file must never read as permission.
            return ResolvedPolicy.Restrictive("policy_invalid", ex.Message);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel policy applied (source {Source}, serial {Serial}).")]
    private static partial void LogPolicyApplied(ILogger logger, string source, long? serial);

    [LoggerMessage(Level = LogLevel.Error, Message = "Tunnel policy refused ({ErrorCode}): {Detail} The restrictive policy is in force.")]
    private static partial void LogPolicyRefused(ILogger logger, string errorCode, string detail);

    [LoggerMessage(Level = LogLevel.Error, Message = "Policy serial {Serial} could not be recorded ({ExceptionType}).")]
    private static partial void LogSerialNotRecorded(ILogger logger, long serial, string exceptionType);

    [LoggerMessage(Level = LogLevel.Information, Message = "Policy serial {Serial} accepted (source {Source}); older policies are refused from now on.")]
    private static partial void LogSerialAccepted(ILogger logger, long serial, string source);

    /// <summary>
    /// Serial and expiry are compared first because they are cheap and differ on most real changes.
    /// </summary>
    private static bool SameRules(TunnelPolicy first, TunnelPolicy second)
    {
        // Only what a caller can observe: an audience, the lock set, or when the policy stops
        // applying. The rest of the document does not change what an operation returns.
        if (first.Serial != second.Serial || first.ExpiresAt != second.ExpiresAt)
        {
            return false;
        }
        foreach (var operation in TunnelOperations.All)
        {
            if (first.AudienceOf(operation) != second.AudienceOf(operation))
            {
                return false;
            }
        }
        // The comparison is ordinal and order-sensitive, so the same locks listed in another order
        // count as a change.
        return first.LockedTunnels.SequenceEqual(second.LockedTunnels, StringComparer.Ordinal)
            && first.Installation == second.Installation;
    }

    private string? SafeStamp()
    {
        // The stamp detects when the resolution has to be redone between checks; a transient
        // read failure here must not refuse the operation being checked. The next check
        // resolves again and is strict about the same read then.
        try
        {
            return _store.Stamp();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
