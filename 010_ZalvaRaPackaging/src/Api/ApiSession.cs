/*
 * Holds an API key plus the current access and refresh tokens, which may be set, cleared or
 * renewed from several threads. A generation counter, raised by each clear, lets a token write be
 * rejected when a clear happened after the caller read the counter. Renewals run one at a time,
 * and a caller whose expired token another renewal already replaced reuses that result.
 */
namespace ZalvaRa.Packaging.Api;

/// <summary>
/// Session holding the API key and the current sign-in tokens.
/// </summary>
public sealed class ApiSession : IDisposable
{
    /// <summary>
    /// Creates a session for the supplied API key.
    /// </summary>
    public ApiSession(string apiKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        ApiKey = apiKey;
    }

    internal string ApiKey { get; }

    /// <summary>
    /// Occurs when tokens are removed by sign-out or account deletion.
    /// </summary>
    public event EventHandler? Ended;

    /// <summary>
    /// Whether the session has current tokens.
    /// </summary>
    public bool IsSignedIn => Volatile.Read(ref _accessToken) is not null;

    internal string? AccessToken => Volatile.Read(ref _accessToken);
    internal string? RefreshToken => Volatile.Read(ref _refreshToken);
    internal int Generation => Volatile.Read(ref _generation);

    private string? _accessToken;
    private string? _refreshToken;
    private int _generation;
    private readonly SemaphoreSlim _renewal = new(1, 1);
    private readonly Lock _gate = new();

    /// <summary>
    /// Clears tokens without raising <see cref="Ended"/>.
    /// </summary>
    public void Dispose() => Clear(raise: false);

    public override string ToString() =>
        $"ApiSession {{ ApiKey = ****, SignedIn = {IsSignedIn} }}";

    /// <summary>
    /// Fails silently only if a clear lands between reading the generation and taking the lock.
    /// </summary>
    internal void SetTokens(TokenInfo tokens) => TrySetTokens(tokens, Generation);

    internal bool TrySetTokens(TokenInfo tokens, int generation)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        using var _ = _gate.EnterScope();
        // A stale generation means these tokens predate a clear; writing them would sign the
        // session back in.
        if (generation != _generation)
            return false;
        Volatile.Write(ref _refreshToken, tokens.RefreshToken);
        Volatile.Write(ref _accessToken, tokens.AccessToken);
        return true;
    }

    internal void Clear(bool raise = true)
    {
        bool signedIn;
        using (_gate.EnterScope())
        {
            _generation++;
            signedIn = Interlocked.Exchange(ref _accessToken, null) is not null;
            Volatile.Write(ref _refreshToken, null);
        }
        // Runs outside the lock so handlers never hold it, and only when an access token was
        // removed, so repeated clears raise Ended once.
        if (raise && signedIn)
            Ended?.Invoke(this, EventArgs.Empty);
    }

    internal async Task<bool> RefreshAsync(
        string expired,
        Func<string, CancellationToken, Task<TokenInfo>> renew,
        CancellationToken cancellationToken)
    {
        // Read before waiting, so a clear during the wait makes the next check return false.
        var generation = Generation;
        await _renewal.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (generation != Generation)
                return false;
            var current = AccessToken;
            // Example: two callers hold expired "A"; the first renews to "B", the second then sees
            // "B" and returns true without renewing.
            if (current is not null && !string.Equals(current, expired, StringComparison.Ordinal))
                return true;
            var refresh = RefreshToken;
            var tokens = refresh is null
                ? null
                : await renew(refresh, cancellationToken).ConfigureAwait(false);
            if (tokens is null)
            {
                // Skips clearing when a clear already happened during the renewal.
                if (generation == Generation)
                    Clear();
                return false;
            }
            return TrySetTokens(tokens, generation);
        }
        finally
        {
            _renewal.Release();
        }
    }
}
