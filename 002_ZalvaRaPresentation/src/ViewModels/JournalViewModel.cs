/*
 * Keeps a newest-first list of service journal events for display, capped at MaxEntries, and
 * exposes a filtered view of it. Entries arrive three ways: a refresh replaces the list with the
 * newest page, load-more adds older pages using the smallest known sequence as a cursor, and live
 * EventLogged notifications are posted to the UI dispatcher and inserted in order. After each
 * change, the visible Entries collection is rebuilt from the private master list through the
 * current filter. IPC failures become an error panel whose retry re-runs the failed command.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Presentation.Formatting;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Holds one journal event with its display text and category flags computed once in the
/// constructor.
/// </summary>
public sealed class JournalEntryViewModel
{
    public JournalEntryViewModel(JournalEvent entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Sequence = entry.Sequence;
        At = entry.At;
        Code = entry.Code;
        Message = JournalText.Describe(entry);
        TimeText = DisplayFormatter.FormatTimestampWithSeconds(entry.At);
        IsError = JournalText.IsError(entry.Code);
        IsConnection = JournalText.IsConnection(entry.Code);
    }

    public long Sequence { get; }
    public DateTimeOffset At { get; }
    public string Code { get; }
    public string Message { get; }
    public string TimeText { get; }
    public bool IsError { get; }
    public bool IsConnection { get; }

    /// <summary>
    /// Error takes precedence, so an entry flagged as both error and connection yields "Error".
    /// </summary>
    public string Token => IsError ? "Error" : IsConnection ? "Connection" : "Info";

    /// <summary>
    /// Any filter other than Connections or Errors, including All, keeps the entry.
    /// </summary>
    public bool Matches(JournalFilter filter) => filter switch
    {
        JournalFilter.Connections => IsConnection,
        JournalFilter.Errors => IsError,
        _ => true,
    };

    /// <summary>
    /// Converts to local time and formats with the invariant culture, so the timestamp layout does
    /// not follow the current culture; two spaces separate the time from the message.
    /// </summary>
    public string ToPlainText() =>
        At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "  " + Message;

    public override string ToString() => ToPlainText();
}

public sealed record JournalFilterOption(JournalFilter Value, string Label);

public sealed partial class JournalViewModel : ObservableObject, IDisposable
{
    public const int MaxEntries = 500;

    /// <summary>
    /// Master list, kept in descending Sequence order and never above MaxEntries; Entries is a
    /// filtered projection rebuilt from it by ApplyFilter.
    /// </summary>
    private readonly List<JournalEntryViewModel> _all = [];
    private readonly IServiceClient _service;
    private readonly IUiDispatcher _dispatcher;
    private readonly IClipboardService _clipboard;
    private readonly TimeProvider _time;
    private readonly MainViewModel? _main;
    private bool _disposed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyText))]
    private JournalFilter _filter;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadMoreCommand))]
    private bool _hasMore;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadMoreCommand))]
    private bool _isLoading;

    [ObservableProperty]
    private ErrorViewModel? _error;

    public ObservableCollection<JournalEntryViewModel> Entries { get; } = [];

    [ObservableProperty]
    private string _copyFeedback = string.Empty;

    public JournalViewModel(
        IServiceClient service,
        IUiDispatcher dispatcher,
        IClipboardService clipboard,
        TimeProvider time,
        MainViewModel? main = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(time);
        _service = service;
        _dispatcher = dispatcher;
        _clipboard = clipboard;
        _time = time;
        _main = main;
        Filters =
        [
            new(JournalFilter.All, Strings.Journal_FilterAll),
            new(JournalFilter.Connections, Strings.Journal_FilterConnections),
            new(JournalFilter.Errors, Strings.Journal_FilterErrors),
        ];
        _service.EventLogged += OnEventLogged;
    }

    public IErrorActionHandler? ErrorActions { get; set; }

    public IReadOnlyList<JournalFilterOption> Filters { get; }

    public bool IsEmpty => Entries.Count == 0;

    public string EmptyText => Filter == JournalFilter.All
        ? Strings.Journal_Empty
        : Strings.Journal_EmptyFiltered;

    public string BuildPlainText() =>
        string.Join(Environment.NewLine, Entries.Select(static entry => entry.ToPlainText()));

    public void Add(JournalEvent entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A duplicate sequence is ignored, so a live event already fetched by a refresh or
        // load-more is not listed twice.
        if (_all.Any(known => known.Sequence == entry.Sequence))
        {
            return;
        }

        var line = new JournalEntryViewModel(entry);
        // The first entry with a smaller sequence marks the insertion point that keeps the order
        // descending: with 9, 7, 4 and a new 5, the index is 2, giving 9, 7, 5, 4. If none is
        // smaller, the index is -1 and the entry goes at the end.
        var index = _all.FindIndex(known => known.Sequence < line.Sequence);
        _all.Insert(index < 0 ? _all.Count : index, line);
        // The last item is the oldest, so when the list is full, a new entry older than all others
        // is added and removed straight away.
        if (_all.Count > MaxEntries)
        {
            _all.RemoveAt(_all.Count - 1);
        }

        ApplyFilter();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Posts already queued by OnEventLogged still run, but they check _disposed and do
        // nothing.
        _service.EventLogged -= OnEventLogged;
    }

    partial void OnFilterChanged(JournalFilter value) => ApplyFilter();

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        Error = null;
        try
        {
            // No BeforeSequence is set, so this always fetches the newest page.
            var page = await _service.GetEventsAsync(new EventListRequest { Limit = EventListRequest.MaxLimit }, cancellationToken);
            _all.Clear();
            // Sorted here because the order of the page is not relied on.
            _all.AddRange(page.Events.Select(entry => new JournalEntryViewModel(Shown(entry))).OrderByDescending(entry => entry.Sequence));
            HasMore = page.HasMore;
            ApplyFilter();
        }
        catch (IpcClientException exception)
        {
            ShowError(exception, RefreshAsync);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Load-more is disabled while any load runs and once the master list reaches the cap.
    /// </summary>
    private bool CanLoadMore() => HasMore && !IsLoading && _all.Count < MaxEntries;

    [RelayCommand(CanExecute = nameof(CanLoadMore))]
    private async Task LoadMoreAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        Error = null;
        try
        {
            // The cursor is the oldest known sequence, so the next page holds older events; on an
            // empty list it is null.
            var before = _all.Count == 0 ? (long?)null : _all.Min(static entry => entry.Sequence);
            var page = await _service.GetEventsAsync(new EventListRequest { BeforeSequence = before, Limit = EventListRequest.MaxLimit }, cancellationToken);
            foreach (var entry in page.Events)
            {
                // Each event is checked for the cap and for duplicates, so events past the cap are
                // dropped.
                if (_all.Count < MaxEntries && _all.All(known => known.Sequence != entry.Sequence))
                {
                    _all.Add(new JournalEntryViewModel(Shown(entry)));
                }
            }

            _all.Sort(static (left, right) => right.Sequence.CompareTo(left.Sequence));
            // Forcing HasMore to false at the cap also disables LoadMoreCommand through its
            // CanExecute notification.
            HasMore = page.HasMore && _all.Count < MaxEntries;
            ApplyFilter();
        }
        catch (IpcClientException exception)
        {
            ShowError(exception, LoadMoreAsync);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CopyAsync(CancellationToken cancellationToken)
    {
        // Copies only the entries the current filter shows, not the whole master list.
        await _clipboard.SetTextAsync(BuildPlainText(), false, cancellationToken);
        CopyFeedback = Strings.Common_Copied;
    }

    private void ApplyFilter()
    {
        Entries.Clear();
        foreach (var entry in _all.Where(entry => entry.Matches(Filter)))
        {
            Entries.Add(entry);
        }

        // Cleared on every rebuild so a "copied" message never refers to a list that has since
        // changed.
        CopyFeedback = string.Empty;
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void ShowError(IpcClientException exception, Func<CancellationToken, Task> retry)
    {
        // Declared before assignment so the dismiss callback can capture the panel and clear Error
        // only if this panel is still the one shown, leaving a newer panel alone.
        ErrorViewModel? panel = null;
        panel = new ErrorViewModel(
            ErrorMapper.FromException(exception, _time.GetUtcNow()),
            _clipboard,
            retry,
            () =>
            {
                if (ReferenceEquals(Error, panel))
                {
                    Error = null;
                }
            },
            ErrorActions);
        Error = panel;
    }

    /// <summary>
    /// The service may raise this event off the UI thread, so the work is posted to the dispatcher
    /// before the collections are touched.
    /// </summary>
    private void OnEventLogged(object? sender, JournalEvent entry) => _dispatcher.Post(() =>
    {
        if (!_disposed)
        {
            Add(Shown(entry));
        }
    });

    private JournalEvent Shown(JournalEvent entry)
    {
        if (_main is null || entry.TunnelId is null)
        {
            return entry;
        }

        // The with-expression makes a copy that differs only in TunnelName.
        return entry with { TunnelName = _main.ShownNameOf(entry.TunnelId, entry.TunnelName) };
    }
}
