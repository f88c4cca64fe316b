using ZalvaRa.Ipc;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.History;

/// <summary>The event journal as written in the history folder, newest event first.</summary>
public sealed record EventJournalDocument
{
    /// <summary>Documents with any other version fail IsValid and are reset.</summary>
    public const int CurrentVersion = 1;
    public int Version { get; init; } = CurrentVersion;

    /// <summary>The sequence the next event gets; sequences only ever grow.</summary>
    public long NextSequence { get; init; } = 1;
    public IReadOnlyList<JournalEvent> Events { get; init; } = Array.Empty<JournalEvent>();
}

/// <summary>
/// The machine event journal: connections, drops, errors, updates and policies received, kept
/// newest first and read by pages. Every event appended is also raised through <see cref="Logged"/>.
/// </summary>
public sealed class EventJournal : IDisposable
{
    public const string FileName = "events.json";
    public const int MaxEvents = EventList.MaxEvents;
    public const int MaxFileBytes = 512 * 1024;
    private readonly ProtectedJsonFile<EventJournalDocument> _file;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private EventJournalDocument? _document;

    public EventJournal(IProtectedFileSystem fileSystem, string folder, TimeProvider time, ILogger<EventJournal> logger)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
        _file = new(fileSystem, folder, FileName, MaxFileBytes, HistoryJsonContext.Default.EventJournalDocument,
            () => new EventJournalDocument(), IsValid, logger);
    }

    /// <summary>Raised after an event was appended. A subscriber must not block.</summary>
    public event EventHandler<JournalEvent>? Logged;

    /// <summary>
    /// Appends an event: its sequence and time are the journal's, whatever the entry carried. The
    /// oldest events beyond <see cref="MaxEvents"/> are dropped.
    /// </summary>
    public async Task<JournalEvent> AppendAsync(JournalEvent entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!JournalEventCodes.IsKnown(entry.Code)) throw new ArgumentOutOfRangeException(nameof(entry));
        JournalEvent appended;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            appended = entry with { Sequence = document.NextSequence, At = _time.GetUtcNow() };
            var events = new List<JournalEvent>(Math.Min(document.Events.Count + 1, MaxEvents)) { appended };
            events.AddRange(document.Events.Take(MaxEvents - 1));
            _document = document with { NextSequence = appended.Sequence + 1, Events = events };
            // A failed write keeps the event in memory; the next append writes it with the rest.
            await _file.TryWriteAsync(_document, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        Logged?.Invoke(this, appended);
        return appended;
    }

    /// <summary>
    /// The newest <paramref name="limit"/> events older than <paramref name="beforeSequence"/> (all
    /// events when it is <c>null</c>), newest first.
    /// </summary>
    public async Task<EventList> PageAsync(long? beforeSequence, int limit, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            var older = document.Events.Where(entry => beforeSequence is null || entry.Sequence < beforeSequence).ToList();
            return new EventList { Events = older.Take(limit).ToList(), HasMore = older.Count > limit };
        }
        finally { _gate.Release(); }
    }

    public void Dispose() => _gate.Dispose();

    internal static bool IsValid(EventJournalDocument document) =>
        document.Version == EventJournalDocument.CurrentVersion &&
        document.Events is not null &&
        document.Events.All(entry => entry is not null && JournalEventCodes.IsKnown(entry.Code) && entry.Sequence < document.NextSequence);

    private async Task<EventJournalDocument> LoadCoreAsync(CancellationToken cancellationToken) =>
        _document ??= await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
}
