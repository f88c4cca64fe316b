using System.Text.Json;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Device;

namespace ZalvaRa.Service.Profile;

/// <summary>
/// Counts wrong key attempts per caller, with a growing delay before the next try. It is kept in a protected
/// file, so the count survives a restart of the service.
/// </summary>
/// <remarks>
/// <para>
/// Waiting order: reserve, prove, then forget. <see cref="ReserveAsync"/> commits the disk write before the
/// code is compared, so ending the connection during the key check cannot restore the tries. The file is
/// bounded, and ignored when it looks wrong.
/// </para>
/// </remarks>
public sealed class KeyAttemptLimiter : IDisposable
{
    public const string FileName = "key-attempts.json";

    // More callers than people would sign in, and a bound, so that nobody can fill the file and so that a
    // session that is never reused cannot keep a place forever.
    private const int MaxUsers = 64;
    private const int MaxFileLength = 64 * 1024;

    private readonly Dictionary<string, (int Failures, DateTimeOffset Until)> _users = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IProtectedFileSystem _fileSystem;
    private string _folder;
    private TimeProvider _time;
    private bool _loaded;

    public KeyAttemptLimiter(IProtectedFileSystem fileSystem, string folder, TimeProvider time)
    {
        _fileSystem = fileSystem;
        _folder = folder;
        _time = time;
    }

    private string FilePath => Path.Combine(_folder, FileName);

    public void Dispose() => _gate.Dispose();

    /// <summary>Returns the delay owed, without spending a new try. Returns null when a code may be checked.</summary>
    public async Task<int?> SecondsToWaitAsync(string caller, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            return Wait(caller);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Spends one try and commits that spending before the code is checked. Returns the wait owed, or the
    /// reservation which must be released when the credential is unavailable.
    /// </summary>
    public async Task<KeyAttemptReservation> ReserveAsync(string caller, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            var wait = Wait(caller);
            if (wait is not null)
            {
                // A caller still waiting gets only the seconds owed; nothing is spent or saved,
                // and the default ReservedUntil marks that there is nothing to release.
                return new KeyAttemptReservation(wait.Value, default);
            }

            // A caller with no row starts at zero failures and a default until, so the first try
            // is delayed by KeyAttemptDelay(1) and release can restore the default.
            var (previousFailures, previousUntil) = _users.GetValueOrDefault(caller);
            var reservedUntil = _time.GetUtcNow()
                + DeviceSchedule.KeyAttemptDelay(previousFailures + 1);
            _users[caller] = (previousFailures + 1, reservedUntil);
            // The write is awaited before returning, so the spent try is on disk before any code
            // is compared.
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            return new KeyAttemptReservation(null, previousUntil, reservedUntil);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes the reservation only when the credential store proved that it was unavailable.
    /// If another attempt reserved the next wait meanwhile, that later delay is kept.
    /// </summary>
    public async Task ReleaseAsync(
        string caller, KeyAttemptReservation reservation, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The row may already have been forgotten, trimmed or cleared by a success; then there
            // is nothing to give back.
            if (!_users.TryGetValue(caller, out var current))
            {
                return;
            }

            // One failure left means this reservation was the only one, so the row goes entirely
            // rather than staying at zero.
            if (current.Failures <= 1)
            {
                _users.Remove(caller);
            }
            else
            {
                // A later Until than this reservation's means another attempt reserved meanwhile;
                // its longer delay is kept, otherwise the wait falls back to the one before this
                // try.
                _users[caller] = (
                    current.Failures - 1,
                    current.Until > reservation.ReservedUntil
                        ? current.Until
                        : reservation.PreviousUntil);
            }

            await SaveAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SucceededAsync(string caller, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_users.Remove(caller))
            {
                await SaveAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private int? Wait(string caller)
    {
        ForgetOldFailures();
        if (!_users.TryGetValue(caller, out var row))
        {
            return null;
        }

        var left = row.Until - _time.GetUtcNow();
        // Rounded up, with at least one second, so a wait of 0.2 seconds reads as 1 and never as 0
        // while time remains.
        return left <= TimeSpan.Zero ? null : Math.Max(1, (int)Math.Ceiling(left.TotalSeconds));
    }

    private void ForgetOldFailures()
    {
        var now = _time.GetUtcNow();
        // Rows are removed only once their wait ended at least KeyAttemptsForgottenAfter ago; the
        // keys are copied to a list first because the dictionary cannot change while it is
        // enumerated.
        foreach (var name in _users.Where(user => now - user.Value.Until
            >= DeviceSchedule.KeyAttemptsForgottenAfter).Select(user => user.Key).ToList())
        {
            _users.Remove(name);
        }
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_loaded)
        {
            return;
        }

        // Set before reading, so a missing or broken file is tried once and never reread over the
        // counts kept in memory.
        _loaded = true;
        try
        {
            var bytes = await _fileSystem.ReadAsync(FilePath, cancellationToken).ConfigureAwait(false);
            // An empty or oversized file is ignored, which leaves the limiter starting with no
            // failures.
            if (bytes is not { Length: > 0 } || bytes.Length > MaxFileLength)
            {
                return;
            }

            using var document = JsonDocument.Parse(bytes);
            foreach (var row in document.RootElement.EnumerateObject())
            {
                // Rows missing either field or holding the wrong type are skipped one by one; the
                // rest of the file still loads.
                if (row.Value.TryGetProperty("failures", out var failures)
                    && failures.TryGetInt32(out var count)
                    && row.Value.TryGetProperty("until", out var until)
                    && until.TryGetDateTimeOffset(out var seconds))
                {
                    _users[row.Name] = (count, seconds);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No file yet is the normal case; a broken one is discarded rather than trusted.
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Unreadable JSON is a broken file: discard it, as for I/O, rather than guessing.
        }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        ForgetOldFailures();
        // Beyond MaxUsers, the rows whose wait ends soonest are dropped first; with 66 rows the
        // two earliest go.
        foreach (var name in _users.OrderBy(user => user.Value.Until)
            .Take(Math.Max(0, _users.Count - MaxUsers)).Select(user => user.Key).ToList())
        {
            _users.Remove(name);
        }

        await using var memory = new MemoryStream();
        await using (var writer = new Utf8JsonWriter(memory))
        {
            writer.WriteStartObject();
            foreach (var row in _users)
            {
                writer.WriteStartObject(row.Key);
                writer.WriteNumber("failures", row.Value.Failures);
                writer.WriteString("until", row.Value.Until);
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        // A full or restricted disk must not refuse the user their chance: the tries are then simply not
        // remembered.
        try
        {
            _fileSystem.EnsureDirectory(_folder);
            await _fileSystem.WriteAsync(FilePath, memory.ToArray(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing the write keeps the counts in memory only, so they hold until the service
            // restarts.
            return;
        }
    }
}

/// <summary>
/// SecondsToWait is null when a try was spent; PreviousUntil and ReservedUntil are what
/// ReleaseAsync needs to undo it.
/// </summary>
public readonly record struct KeyAttemptReservation(
    int? SecondsToWait, DateTimeOffset PreviousUntil, DateTimeOffset ReservedUntil = default);
