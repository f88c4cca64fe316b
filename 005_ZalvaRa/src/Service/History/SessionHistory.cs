/*
 * Stores the tunnel session history in a protected JSON file: one open session plus a newest-first
 * list of ended ones. The document is read once and cached in _document. Every read and change
 * takes _gate, so a load, change and write sequence never interleaves with another. Changes go
 * through ChangeAsync, which applies a pure function to the cached document and writes the result
 * at once. Counter updates touch the cache on every call but reach disk at most about once per
 * CounterWriteInterval.
 */
using System.Text.Json;
using System.Threading;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Service.History;

/// Durable session list used by both the UI and automatic reconnect.
public sealed record SessionHistoryDocument
{
    /// <summary>
    /// IsValid rejects any document whose Version differs from this value.
    /// </summary>
    public const int CurrentVersion = 1;
    public int Version { get; init; } = CurrentVersion;
    public IReadOnlyList<SessionRecord> Sessions { get; init; } = Array.Empty<SessionRecord>();
    public SessionRecord? Current { get; init; }
    /// <summary>
    /// Last time the open session was known to be alive, either its start or its last persisted
    /// counter update. It is used as the end time when a stale session is closed.
    /// </summary>
    public DateTimeOffset? CurrentSeenAt { get; init; }
}

public sealed class SessionHistory : ISessionStartSource, IDisposable
{
    public const string FileName = "sessions.json";
    public const int MaxFileBytes = 256 * 1024;
    public static readonly TimeSpan CounterWriteInterval = TimeSpan.FromMinutes(1);
    private const int MaxTextLength = 256;
    private readonly ProtectedJsonFile<SessionHistoryDocument> _file;
    /// <summary>
    /// LoadCoreAsync and _document must only be used while holding this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first load; after that the file is never read again and the cache is the
    /// source of truth.
    /// </summary>
    private SessionHistoryDocument? _document;

    public SessionHistory(IProtectedFileSystem fileSystem, string folder, Microsoft.Extensions.Logging.ILogger<SessionHistory> logger)
    {
        _file = new(fileSystem, folder, FileName, MaxFileBytes, HistoryJsonContext.Default.SessionHistoryDocument, () => new SessionHistoryDocument(), IsValid, logger);
    }

    public string FilePath => _file.FilePath;

    /// <summary>
    /// Reports the open session's start only when its tunnel id matches, ignoring case; otherwise
    /// null, so the caller starts fresh.
    /// </summary>
    public async Task<DateTimeOffset?> ResumeStartAsync(string tunnelId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(tunnelId);
        var current = (await LoadAsync(cancellationToken).ConfigureAwait(false)).Current;
        return current is not null && string.Equals(current.TunnelId, tunnelId, StringComparison.OrdinalIgnoreCase)
            ? current.StartedAt
            : null;
    }

    public async Task<SessionList> ListAsync(CancellationToken cancellationToken)
    {
        var document = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return new SessionList { Sessions = document.Sessions, Current = document.Current };
    }

    public Task<SessionRecord> StartAsync(string tunnelId, string tunnelName, DateTimeOffset startedAt, CancellationToken cancellationToken) =>
        ChangeAsync(document =>
        {
            // Any session still open is closed as Stopped at its last seen time, or at the new
            // start if none was recorded, before the new one opens. The closed record is returned,
            // or null if nothing was open.
            var (closed, ended) = Close(document, SessionEndCauses.Stopped, document.CurrentSeenAt ?? startedAt, null, null);
            return (closed with
            {
                Current = NewSession(tunnelId, tunnelName, startedAt),
                CurrentSeenAt = startedAt,
            }, ended);
        }, cancellationToken);

    public Task<SessionRecord> ResumeAsync(string tunnelId, string tunnelName, DateTimeOffset startedAt, CancellationToken cancellationToken) =>
        ChangeAsync(document =>
        {
            var current = document.Current;
            // A matching tunnel keeps its record and counters; only the name is refreshed, and the
            // result is null because nothing ended.
            if (current is not null && string.Equals(current.TunnelId, tunnelId, StringComparison.OrdinalIgnoreCase))
            {
                // Provider restarts inside one user session keep the original start.
                return (document with { Current = current with { TunnelName = tunnelName } }, null!)!;
            }
            var (closed, ended) = Close(document, SessionEndCauses.Stopped, document.CurrentSeenAt ?? startedAt, null, null);
            return (closed with
            {
                Current = NewSession(tunnelId, tunnelName, startedAt),
                CurrentSeenAt = startedAt,
            }, ended)!;
        }, cancellationToken);

    public async Task UpdateCountersAsync(long receivedBytes, long sentBytes, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Counter polling is frequent, but real sessions create or close only a
        // handful of records. Keep the disk image fresh by writing counters at
        // a conservative period and durable session transitions immediately.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            if (document.Current is null) return;
            // The update is due when nothing was persisted yet, a full interval has passed, or the
            // clock moved backwards. With seen at 10:00:00, a call at 10:00:30 updates only the
            // cache, and one at 10:01:00 writes.
            var due = document.CurrentSeenAt is not { } seen || now - seen >= CounterWriteInterval || now < seen;
            var updated = document with
            {
                Current = document.Current with
                {
                    ReceivedBytes = Math.Max(0, receivedBytes),
                    SentBytes = Math.Max(0, sentBytes),
                },
                CurrentSeenAt = due ? now : document.CurrentSeenAt,
            };
            _document = updated;
            if (due) await _file.TryWriteAsync(updated, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public Task<SessionRecord> EndAsync(string cause, DateTimeOffset endedAt, long? receivedBytes, long? sentBytes, CancellationToken cancellationToken)
    {
        // The cause is checked before the gate is taken, so a bad cause never blocks or writes.
        if (!SessionEndCauses.IsKnown(cause)) throw new ArgumentOutOfRangeException(nameof(cause));
        return ChangeAsync(document => Close(document, cause, endedAt, receivedBytes, sentBytes), cancellationToken);
    }

    public Task<SessionRecord> CloseOrphanAsync(CancellationToken cancellationToken) =>
        ChangeAsync(document => Close(document, SessionEndCauses.Stopped, document.CurrentSeenAt ?? document.Current?.StartedAt ?? DateTimeOffset.UnixEpoch, null, null), cancellationToken);

    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// Ended records need an end time and a known cause; the open record must have neither.
    /// </summary>
    internal static bool IsValid(SessionHistoryDocument document) =>
        document.Version == SessionHistoryDocument.CurrentVersion &&
        document.Sessions is not null &&
        document.Sessions.All(session => session is not null && IsValid(session, true)) &&
        (document.Current is null || IsValid(document.Current, false));

    private static bool IsValid(SessionRecord session, bool ended)
    {
        if (!TunnelName.IsValid(session.TunnelId) || string.IsNullOrWhiteSpace(session.TunnelName) || session.TunnelName.Length > MaxTextLength || session.ReceivedBytes < 0 || session.SentBytes < 0) return false;
        return ended
            ? session.EndedAt is not null && SessionEndCauses.IsKnown(session.EndCause)
            : session.EndedAt is null && session.EndCause is null;
    }

    private static SessionRecord NewSession(string tunnelId, string tunnelName, DateTimeOffset startedAt) => new()
    {
        TunnelId = tunnelId,
        TunnelName = tunnelName,
        StartedAt = startedAt,
    };

    private static (SessionHistoryDocument Document, SessionRecord Session) Close(SessionHistoryDocument document, string cause, DateTimeOffset endedAt, long? receivedBytes, long? sentBytes)
    {
        // With no open session the document is returned unchanged and the result is null.
        if (document.Current is not { } current) return (document, null!);
        var session = current with
        {
            EndedAt = endedAt < current.StartedAt ? current.StartedAt : endedAt,
            EndCause = cause,
            ReceivedBytes = Math.Max(0, receivedBytes ?? current.ReceivedBytes),
            SentBytes = Math.Max(0, sentBytes ?? current.SentBytes),
        };
        // The closed session goes first, followed by at most MaxSessions - 1 older ones, so the
        // list stays newest-first and never exceeds MaxSessions.
        var sessions = new List<SessionRecord>(document.Sessions.Count + 1) { session };
        sessions.AddRange(document.Sessions.Take(SessionList.MaxSessions - 1));
        return (document with { Sessions = sessions, Current = null, CurrentSeenAt = null }, session);
    }

    private async Task<SessionRecord> ChangeAsync(Func<SessionHistoryDocument, (SessionHistoryDocument Document, SessionRecord Result)> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            var (updated, result) = change(document);
            _document = updated;
            // The cache is updated before the write, so later calls see the change even if the
            // file write does not succeed.
            await _file.TryWriteAsync(updated, cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally { _gate.Release(); }
    }

    private async Task<SessionHistoryDocument> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await LoadCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<SessionHistoryDocument> LoadCoreAsync(CancellationToken cancellationToken)
    {
        if (_document is null)
        {
            var loaded = await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
            // A file holding more than MaxSessions records is trimmed to its first, newest entries
            // when loaded.
            _document = loaded.Sessions.Count > SessionList.MaxSessions
                ? loaded with { Sessions = loaded.Sessions.Take(SessionList.MaxSessions).ToList() }
                : loaded;
        }
        return _document;
    }
}
