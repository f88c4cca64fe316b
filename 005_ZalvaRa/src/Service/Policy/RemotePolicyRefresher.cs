using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Policy;

/// <summary>
/// One refresh of the remote policy: fetches the token from the policy address of the trust,
/// keeps it with its version tag, records when the refresh succeeded or failed, and has the
/// policy resolved again. Without a policy address there is nothing to fetch and the stored
/// policy is only resolved again.
/// </summary>
public sealed partial class RemotePolicyRefresher
{
    /// <summary>The longest one fetch may take.</summary>
    public static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(30);

    private readonly RemotePolicyFetcher _fetcher;
    private readonly IPolicyStore _store;
    private readonly ITunnelPolicyProvider _policy;
    private readonly TimeProvider _time;
    private readonly ILogger<RemotePolicyRefresher> _logger;

    public RemotePolicyRefresher(
        RemotePolicyFetcher fetcher,
        IPolicyStore store,
        ITunnelPolicyProvider policy,
        TimeProvider time,
        ILogger<RemotePolicyRefresher> logger)
    {
        ArgumentNullException.ThrowIfNull(fetcher);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);
        _fetcher = fetcher;
        _store = store;
        _policy = policy;
        _time = time;
        _logger = logger;
    }

    /// <summary>Refreshes once and returns the policy then in force.</summary>
    public async Task<PolicySnapshot> RefreshAsync(CancellationToken cancellationToken)
    {
        Uri? url;
        string? entityTag;
        try
        {
            url = _store.ReadTrust().PolicyUrl;
            // The version tag matters only with a policy address to send it to, so the state file
            // is not read without one.
            entityTag = url is null ? null : _store.ReadState().RemoteEntityTag;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // The resolution below meets the same file and refuses by itself.
            LogTrustUnreadable(_logger, exception.GetType().Name);
            // Unreadable trust counts as having no address, so nothing is fetched and the stored
            // policy is resolved again.
            url = null;
            entityTag = null;
        }

        if (url is not null)
        {
            await FetchAsync(url, entityTag, cancellationToken).ConfigureAwait(false);
            // Reached after every fetch outcome that FetchAsync records or logs. Only a
            // cancellation by the caller, or an exception outside its filters, skips the
            // invalidation.
            _policy.Invalidate();
        }
        return await _policy.RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task FetchAsync(Uri url, string? entityTag, CancellationToken cancellationToken)
    {
        RemotePolicyFetch fetch;
        // Linked, so either the caller's token or the 30-second timer ends the fetch.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(FetchTimeout);
            try
            {
                fetch = await _fetcher.FetchAsync(url, entityTag, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                fetch = new RemotePolicyFetch(null, null, "timeout");
            }
        }

        // One timestamp serves either outcome, failed or refreshed.
        var now = _time.GetUtcNow();
        try
        {
            if (fetch.Error is not null)
            {
                LogFetchFailed(_logger, PolicyUrl.ForLog(url), fetch.Error);
                // A failure touches only the failure fields: the stored token, its version tag and
                // the last refresh time stay as they were.
                await _store.UpdateStateAsync(
                    state => state with { RemoteFailedAt = now, RemoteFailure = fetch.Error }, cancellationToken).ConfigureAwait(false);
                return;
            }
            // No error and no token means the policy was unchanged, and nothing is written.
            if (fetch.Token is not null)
            {
                await _store.WriteRemoteTokenAsync(fetch.Token, cancellationToken).ConfigureAwait(false);
            }
            // The tag is replaced only together with a newly written token, and only after it. A
            // tag therefore never names a token that is not stored.
            await _store.UpdateStateAsync(state => state with
            {
                RemoteEntityTag = fetch.Token is null ? state.RemoteEntityTag : fetch.EntityTag,
                RemoteRefreshedAt = now,
                RemoteFailedAt = null,
                RemoteFailure = null,
            }, cancellationToken).ConfigureAwait(false);
            LogFetched(_logger, PolicyUrl.ForLog(url), fetch.NotModified);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Write failures are logged, not thrown, so the policy is still resolved again.
            LogStateUnwritable(_logger, exception.GetType().Name);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Remote policy refreshed from {Url} (unchanged: {NotModified}).")]
    private static partial void LogFetched(ILogger logger, string url, bool notModified);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Remote policy could not be fetched from {Url} ({Error}); the policy held stays in force.")]
    private static partial void LogFetchFailed(ILogger logger, string url, string error);

    [LoggerMessage(Level = LogLevel.Error, Message = "The policy trust cannot be read ({ExceptionType}).")]
    private static partial void LogTrustUnreadable(ILogger logger, string exceptionType);

    [LoggerMessage(Level = LogLevel.Error, Message = "The remote policy state cannot be written ({ExceptionType}).")]
    private static partial void LogStateUnwritable(ILogger logger, string exceptionType);
}
