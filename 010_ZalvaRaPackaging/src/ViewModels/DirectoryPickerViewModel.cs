/*
 * Drives a dialog that picks a directory subscriber, either through a validated text search or by
 * browsing units as a tree whose children load on demand. Tree calls (roots and child expansion)
 * go through one CallSlot and pane calls (unit members, search, re-reading the chosen user) go
 * through another. Within a slot, a new call cancels the previous one and waits for it to unwind
 * before starting. RunAsync wraps every API call and keeps the busy counters, while most refused
 * answers pass through Refused, which sets error text, an optional retry delegate and command
 * availability. ChooseAsync re-reads the user before setting Chosen and raising CloseRequested,
 * and Clear resets the dialog and invalidates any choice still in flight.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Packaging.ViewModels;

// Dialog that browses or searches the directory tree and chooses a subscriber. CallSlot keeps cancellation and task
// lifetime in one place; its lock section does not await.
public sealed partial class DirectoryPickerViewModel : ObservableObject
{
    private readonly PackagerSession _session;
    private readonly ILogger _logger;
    /// <summary>
    /// Unit member listing, search and the user re-read share this slot, so starting one cancels
    /// whichever of them is still running.
    /// </summary>
    private readonly CallSlot _paneCalls = new();
    /// <summary>
    /// Root listing and child expansion share this slot, so expanding one unit cancels a root load
    /// or another expansion still in flight.
    /// </summary>
    private readonly CallSlot _treeCalls = new();
    /// <summary>
    /// Delegate that re-runs the last failed command. Refused sets it only for network failures or
    /// the unreachable-directory code, and RetryAsync runs it and clears it.
    /// </summary>
    private Func<Task>? _retry;
    /// <summary>
    /// Counts of pane and tree calls in flight, changed with Interlocked in Running. IsBusy and
    /// IsTreeBusy stay true while the matching count is above zero.
    /// </summary>
    private int _paneRunning;
    private int _treeRunning;
    /// <summary>
    /// Bumped by Clear. ChooseAsync compares it before and after its awaits and drops a choice made
    /// against state that has since been reset.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while the pane shows a unit's members rather than search results. It decides which
    /// limit TruncatedText reports.
    /// </summary>
    private bool _paneIsUnit;

    /// <summary>Creates the subscriber picker ViewModel.</summary>
    public DirectoryPickerViewModel(PackagerSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        _logger = LoggerFactoryExtensions.CreateLogger<DirectoryPickerViewModel>(session.Environment.Loggers);
    }

    /// <summary>Requests that the owning window leave the dialog.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Gets matching subscribers in API order.</summary>
    public ObservableCollection<DirectoryUserItemViewModel> Items { get; } = new();

    /// <summary>Gets loaded top-level units.</summary>
    public ObservableCollection<DirectoryOuItemViewModel> Roots { get; } = new();

    /// <summary>Gets the subscriber chosen by the user.</summary>
    public DirectoryUser? Chosen { get; private set; }

    /// <summary>Gets query text.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SearchCommand)), NotifyPropertyChangedFor(nameof(QueryProblem))]
    private string _query = string.Empty;

    /// <summary>Gets or sets the truncation state; it describes only the visible matching group.</summary>
    [ObservableProperty] private bool _isTruncated;

    /// <summary>Gets or sets the current unit.</summary>
    [ObservableProperty] private DirectoryOuItemViewModel? _currentUnit;

    /// <summary>Gets or sets the chosen result.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ChooseCommand)), NotifyPropertyChangedFor(nameof(SelectedReason))]
    private DirectoryUserItemViewModel? _selected;

    /// <summary>Gets or sets whether user content is loading.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SearchCommand)), NotifyCanExecuteChangedFor(nameof(ChooseCommand))]
    private bool _isBusy;

    /// <summary>Gets or sets whether tree content is loading.</summary>
    [ObservableProperty] private bool _isTreeBusy;

    /// <summary>Gets or sets the content area caption.</summary>
    [ObservableProperty] private string _resultText = string.Empty;

    /// <summary>Gets or sets the error text.</summary>
    [ObservableProperty] private string _errorText = string.Empty;

    /// <summary>Gets or sets the tree caption.</summary>
    [ObservableProperty] private string _treeText = string.Empty;

    /// <summary>Gets or sets whether the same method can be retried.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RetryCommand))] private bool _canRetry;

    /// <summary>Gets or sets whether this tenant does not use directory search or tree.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SearchCommand)), NotifyCanExecuteChangedFor(nameof(LoadRootsCommand)), NotifyPropertyChangedFor(nameof(IsTreeAvailable))]
    private bool _isDirectoryNotConfigured;

    /// <summary>Gets whether the directory tree is available.</summary>
    public bool IsTreeAvailable => !IsDirectoryNotConfigured && FeatureGate.IsAllowed(_session, "directory-tree");

    /// <summary>Gets the 25 or 100 limit using the requested culture.</summary>
    public string TruncatedText => _paneIsUnit
        ? Text("Directory_UnitTruncated", DirectoryQuery.MaxUnitUsers)
        : Text("Directory_Truncated", DirectoryQuery.MaxResults);

    /// <summary>Gets the live validation text.</summary>
    public string QueryProblem => Query.Length == 0
        ? string.Empty
        : ProblemText(DirectoryQuery.Check(DirectoryQuery.Normalize(Query)));

    /// <summary>Gets the reason shown for a non-selectable result.</summary>
    public string SelectedReason => Selected?.Reason ?? string.Empty;

    /// <summary>
    /// Session culture, used both for resource text and for formatting each item view model.
    /// </summary>
    private CultureInfo Culture => _session.Environment.Culture;

    /// <summary>
    /// Clears the transient dialog state.
    /// </summary>
    public void Clear()
    {
        // Incremented first so that a ChooseAsync still waiting on the API or on a confirmation
        // sees the change and does not set Chosen afterwards.
        Interlocked.Increment(ref _generation);
        // Cancelling only signals the running calls; their RunAsync finally blocks still release
        // the slots and lower the busy counts.
        _paneCalls.CancelCurrent();
        _treeCalls.CancelCurrent();
        _retry = null;
        CanRetry = false;
        Chosen = null;
        Selected = null;
        Items.Clear();
        CurrentUnit = null;
        Roots.Clear();
        TreeText = string.Empty;
        Query = string.Empty;
        ResultText = string.Empty;
        ErrorText = string.Empty;
        IsTruncated = false;
    }

    /// <summary>
    /// Entry points for unit items, which receive this view model when built, so tree clicks run
    /// through the commands and their cancellation handling.
    /// </summary>
    internal void RequestExpand(DirectoryOuItemViewModel unit)
    {
        ExpandCommand.Execute(unit);
    }

    internal void RequestShowUnit(DirectoryOuItemViewModel unit)
    {
        ShowUnitCommand.Execute(unit);
    }

    [RelayCommand(CanExecute = nameof(IsTreeAvailable))]
    private Task LoadRootsAsync(CancellationToken cancellationToken)
    {
        return RunAsync(_treeCalls, async token =>
        {
            TreeText = string.Empty;
            // A null parent id asks for the top-level units.
            var answer = await _session.Api.ListDirectoryUnitsAsync(null, token);
            token.ThrowIfCancellationRequested();
            Logged("list-directory-units", answer);
            // Roots are cleared only once an answer arrives and the call was not cancelled, so a
            // superseded load leaves the current tree in place. A refused answer leaves it empty.
            Roots.Clear();
            if (!answer.IsSuccess)
            {
                Refused(answer, "directory-tree", () => LoadRootsCommand.ExecuteAsync(null));
                return;
            }
            foreach (var root in answer.Value!.Ous)
            {
                Roots.Add(new DirectoryOuItemViewModel(root, null, this, Culture));
            }
            TreeText = Roots.Count == 0 ? Text("Directory_TreeEmpty") : string.Empty;
        }, cancellationToken);
    }

    /// <summary>
    /// Concurrent executions are allowed so clicks on several units are accepted. The shared tree
    /// slot then cancels the earlier expansion, and its finally block collapses that unit again.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    // Child units are read separately so the result pane remains valid if this optional tree call fails and can be
    // retried without changing the selected unit.
    private async Task ExpandAsync(DirectoryOuItemViewModel? unit, CancellationToken cancellationToken)
    {
        // Units that are placeholders, already loaded, already loading or childless make no call,
        // so a repeated expand does not issue a duplicate request.
        if (unit is null || unit.IsPlaceholder || unit.IsLoaded || unit.IsLoading || !unit.HasChildren || !IsTreeAvailable)
        {
            return;
        }

        // loaded records success, so the finally block collapses the unit again after a refusal, a
        // cancellation, a removal or an exception.
        unit.IsLoading = true;
        unit.IsExpanded = true;
        var loaded = false;
        try
        {
            await RunAsync(_treeCalls, async token =>
            {
                var answer = await _session.Api.ListDirectoryUnitsAsync(unit.Id, token);
                token.ThrowIfCancellationRequested();
                Logged("list-directory-units", answer);
                if (!answer.IsSuccess)
                {
                    // A unit the directory no longer knows is pruned from the tree instead of
                    // being offered for retry.
                    if (answer.Is("ou_introuvable"))
                    {
                        RemoveUnit(unit);
                        return;
                    }

                    Refused(answer, "directory-tree", () => ExpandCommand.ExecuteAsync(unit));
                    return;
                }
                // Each child gets this unit as its parent, which RemoveUnit later uses to find its
                // sibling collection.
                unit.SetChildren([.. answer.Value!.Ous.Select(child => new DirectoryOuItemViewModel(child, unit, this, Culture))]);
                loaded = true;
            }, cancellationToken);
        }
        finally
        {
            unit.IsLoading = false;
            if (!loaded)
            {
                unit.IsExpanded = false;
            }
        }
    }

    // A single click is valid even when children are still required. Single-clicking only selects the unit and shows
    // its direct subscribers, truncated at 100.
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ShowUnitAsync(DirectoryOuItemViewModel? unit, CancellationToken cancellationToken)
    {
        if (unit is null || unit.IsPlaceholder || !IsTreeAvailable)
        {
            return Task.CompletedTask;
        }
        // The unit becomes current and the pane switches to unit mode before the call, so the
        // caption and truncation limit match while loading.
        CurrentUnit = unit;
        ShowPane(true);
        return RunAsync(_paneCalls, async token =>
        {
            // Only direct members are requested, capped at DirectoryQuery.MaxUnitUsers.
            var answer = await _session.Api.ListDirectoryUnitUsersAsync(unit.Id, DirectoryQuery.MaxUnitUsers, token);
            token.ThrowIfCancellationRequested();
            Logged("list-directory-unit-users", answer);
            if (!answer.IsSuccess)
            {
                if (answer.Is("ou_introuvable"))
                {
                    RemoveUnit(unit);
                    return;
                }

                Refused(answer, "directory-tree", () => ShowUnitCommand.ExecuteAsync(unit));
                return;
            }
            Fill(answer.Value!);
            ResultText = Items.Count == 0 ? Text("Directory_UnitNoResult") : Text("Directory_UnitResultCount", unit.Name, Items.Count);
        }, cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private Task SearchAsync(CancellationToken cancellationToken)
    {
        // The same normalization and check behind QueryProblem run again here, and a failing query
        // shows its message without calling the API.
        var normalized = DirectoryQuery.Normalize(Query);
        var problem = DirectoryQuery.Check(normalized);
        if (problem != DirectoryQueryProblem.None)
        {
            ErrorText = ProblemText(problem);
            return Task.CompletedTask;
        }
        // Searching leaves unit mode, so the current unit is dropped and its tree item is
        // deselected.
        var selectedUnit = CurrentUnit;
        if (selectedUnit is not null)
        {
            CurrentUnit = null;
            selectedUnit.IsSelected = false;
        }
        ShowPane(false);
        return RunAsync(_paneCalls, async token =>
        {
            // The capability flag picks between the two search calls. Both get the normalized text
            // and the same DirectoryQuery.MaxResults cap.
            var answer = _session.Capabilities.CanSearchDirectoryInBody
                ? await _session.Api.SearchDirectoryInBodyAsync(normalized, DirectoryQuery.MaxResults, token)
                : await _session.Api.SearchDirectoryAsync(normalized, DirectoryQuery.MaxResults, token);
            token.ThrowIfCancellationRequested();
            Logged("search-directory", answer);
            if (!answer.IsSuccess)
            {
                Refused(answer, "directory", () => SearchCommand.ExecuteAsync(null));
                return;
            }
            Fill(answer.Value!);
            ResultText = Items.Count == 0 ? Text("Directory_NoResult") : Text("Directory_ResultCount", Items.Count);
        }, cancellationToken);
    }

    /// <summary>
    /// Only requires non-blank text; the length, word and character rules are enforced when
    /// SearchAsync runs.
    /// </summary>
    private bool CanSearch() => !IsDirectoryNotConfigured && Query.Trim().Length > 0 && FeatureGate.IsAllowed(_session, "directory");

    [RelayCommand(CanExecute = nameof(CanChoose))]
    // Choice is confirmed only after a fresh read of the user and a client guard.
    private async Task ChooseAsync(CancellationToken cancellationToken)
    {
        // CanChoose guarantees a selection when the command runs. The generation is captured now
        // because the later awaits can overlap a Clear.
        var item = Selected!;
        var generation = Volatile.Read(ref _generation);
        DirectoryUserItemViewModel? fresh = null;
        ErrorText = string.Empty; ClearRetry();
        await RunAsync(_paneCalls, async token =>
        {
            var answer = await _session.Api.GetDirectoryUserAsync(item.User.AccountGuid, token);
            token.ThrowIfCancellationRequested();
            Logged("get-directory-user", answer);
            if (!answer.IsSuccess)
            {
                // A user that no longer exists is dropped from the list, and no retry is offered
                // for any refusal of this call.
                if (answer.Is("usager_introuvable"))
                {
                    Items.Remove(item);
                }
                Refused(answer, "directory", null);
                return;
            }
            // The fresh item replaces the stale one at the same position if it is still listed,
            // and becomes the selection so the shown reason matches the re-read data.
            fresh = new DirectoryUserItemViewModel(answer.Value!, Culture);
            var index = Items.IndexOf(item);
            if (index >= 0)
            {
                Items[index] = fresh;
            }

            Selected = fresh;
        }, cancellationToken);
        // fresh stays null after a refusal or a cancellation, so nothing more happens.
        if (fresh is null)
        {
            return;
        }
        // The client guard is applied again to the re-read data, and its reason becomes the error
        // text.
        if (!fresh.CanChoose)
        {
            ErrorText = fresh.Reason;
            return;
        }
        // Users who already have accesses need an explicit confirmation worded with their count,
        // and declining leaves the dialog open.
        if (fresh.ExistingAccesses > 0)
        {
            var request = new ConfirmationRequest(Text("Directory_ExistingTitle"), Text("Directory_ExistingMessage", fresh.ExistingAccesses), Text("Directory_Choose"), Text("Common_Cancel"));
            if (!await _session.Environment.Confirmations.ConfirmAsync(request, cancellationToken))
            {
                return;
            }
        }
        // If Clear ran during the re-read or the confirmation, the choice belongs to discarded
        // state and is dropped.
        if (generation != Volatile.Read(ref _generation))
        {
            return;
        }
        Chosen = fresh.User;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// While a pane call is running, choosing is blocked.
    /// </summary>
    private bool CanChoose() => !IsBusy && Selected?.CanChoose == true && FeatureGate.IsAllowed(_session, "directory");

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private Task RetryAsync()
    {
        // The delegate is taken and cleared before it runs, so a failure in the retried call can
        // install a new delegate without it being wiped afterwards.
        var retry = _retry;
        ClearRetry();
        ErrorText = string.Empty;
        return retry?.Invoke() ?? Task.CompletedTask;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Closing with Chosen null tells the owner nothing was picked.
        Chosen = null;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private async Task RunAsync(CallSlot slot, Func<CancellationToken, Task> work, CancellationToken cancellationToken)
    {
        // The slot's identity decides which busy counter and flag this call moves.
        var pane = ReferenceEquals(slot, _paneCalls);
        Running(pane, 1);
        using var call = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Completed in finally so the next call waiting on this slot can start. Continuations run
        // asynchronously, so they do not execute inside that finally block.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation is swallowed only when this call's own token fired; any other exception
        // propagates to the command.
        try
        {
            // Replace cancels this slot's previous call and returns its completion task. Awaiting
            // it means at most one work body per slot runs at a time, with the newest waiting for
            // the older one to unwind.
            await slot.Replace(call, done.Task);
            // A call that was itself superseded while waiting stops here without calling the API.
            call.Token.ThrowIfCancellationRequested();
            await work(call.Token);
        }
        catch (OperationCanceledException) when (call.IsCancellationRequested) { }
        finally
        {
            // Release clears the slot only if this call is still registered, so a finishing older
            // call does not unregister a newer one.
            slot.Release(call);
            done.SetResult();
            Running(pane, -1);
            // If the pane is idle and still shows the loading caption, no result or empty message
            // replaced it, for example after a refusal or cancellation, so the caption is cleared.
            if (pane && !IsBusy && ResultText == Text("Directory_TreeLoading"))
            {
                ResultText = string.Empty;
            }
        }
    }

    private void Running(bool pane, int change)
    {
        if (pane)
        {
            // Example: two overlapping searches give a count of 2. When the first ends the count
            // drops to 1 and IsBusy stays true.
            IsBusy = Interlocked.Add(ref _paneRunning, change) > 0;
        }
        else
        {
            IsTreeBusy = Interlocked.Add(ref _treeRunning, change) > 0;
        }
    }

    private void ShowPane(bool isUnit)
    {
        _paneIsUnit = isUnit;
        // TruncatedText is computed from _paneIsUnit, so its change is raised by hand.
        OnPropertyChanged(nameof(TruncatedText));
        // Every pane call starts from an empty list with no selection or retry and shows the
        // loading caption, which RunAsync removes if nothing replaces it.
        ErrorText = string.Empty; ClearRetry(); Selected = null; Items.Clear(); IsTruncated = false; ResultText = Text("Directory_TreeLoading");
    }

    private void Fill(DirectorySearchResult result)
    {
        foreach (var user in result.Users)
        {
            Items.Add(new DirectoryUserItemViewModel(user, Culture));
        }

        // A missing Truncated value counts as false. The first match is preselected, or nothing
        // when the list is empty.
        IsTruncated = result.Truncated == true;
        Selected = Items.FirstOrDefault();
    }

    private void RemoveUnit(DirectoryOuItemViewModel unit)
    {
        // Top-level units have no parent and live in Roots.
        var siblings = unit.Parent?.Children ?? Roots;
        siblings.Remove(unit);
        // A parent left with an empty child collection is reset through SetChildren with an empty
        // array.
        if (unit.Parent is { } parent && parent.Children?.Count == 0)
        {
            parent.SetChildren(Array.Empty<DirectoryOuItemViewModel>());
        }
        // Walks from the current unit up through its parents. If the removed unit is the current
        // one or one of its ancestors, the pane showed members of a vanished subtree and is
        // emptied.
        for (var current = CurrentUnit; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, unit))
            {
                CurrentUnit = null; Selected = null; Items.Clear(); IsTruncated = false; ResultText = string.Empty;
                break;
            }
        }
        if (Roots.Count == 0)
        {
            TreeText = Text("Directory_TreeEmpty");
        }
        // Set last, so it overrides the pane reset and explains the vanished unit.
        ErrorText = Text("Directory_UnitGone");
    }

    private void Refused<T>(ApiAnswer<T> answer, string feature, Func<Task>? retry)
    {
        // The feature gate sees each refused answer first. The notifications at the end then
        // re-evaluate IsTreeAvailable and the commands that read the gate or the not-configured
        // flag.
        FeatureGate.Observe(_session, feature, answer);
        if (answer.Is("annuaire_non_configure"))
        {
            IsDirectoryNotConfigured = true;
        }

        ErrorText = ApiErrorText.Describe(answer, Culture, _session.Environment.ProductName);
        // Retry is offered only for network failures and the unreachable-directory code, and only
        // when the caller supplied a delegate.
        if (retry is not null && (answer.Status == ApiCallStatus.Network || answer.Is("annuaire_injoignable")))
        {
            _retry = retry;
            CanRetry = true;
        }
        OnPropertyChanged(nameof(IsTreeAvailable));
        SearchCommand.NotifyCanExecuteChanged();
        ChooseCommand.NotifyCanExecuteChanged();
        LoadRootsCommand.NotifyCanExecuteChanged();
    }

    private void ClearRetry()
    {
        _retry = null;
        CanRetry = false;
    }

    /// <summary>
    /// Any problem value without its own message falls back to the character message.
    /// </summary>
    private string ProblemText(DirectoryQueryProblem problem) => problem switch
    {
        DirectoryQueryProblem.None => string.Empty,
        DirectoryQueryProblem.TooShort => Text("Directory_QueryTooShort", DirectoryQuery.MinLength),
        DirectoryQueryProblem.TooLong => Text("Directory_QueryTooLong", DirectoryQuery.MaxLength),
        DirectoryQueryProblem.TooManyWords => Text("Directory_QueryTooManyWords", DirectoryQuery.MaxWords),
        _ => Text("Directory_QueryCharacter"),
    };

    /// <summary>
    /// Records each call with its status, HTTP status, code and the tenant header value.
    /// </summary>
    private void Logged<T>(string function, ApiAnswer<T> answer)
        => PackagerLog.ApiCall(_logger, function, answer.Status, answer.HttpStatus, answer.Code, _session.Tenants.HeaderValue);

    private string Text(string key, params object[] arguments) => PackagerText.Format(key, Culture, arguments);

    private sealed class CallSlot
    {
        /// <summary>
        /// Guards _current and _running, which Replace swaps as a pair.
        /// </summary>
        private readonly System.Threading.Lock _lock = new();
        private CancellationTokenSource? _current;
        private Task _running = Task.CompletedTask;

        // The lock only captures and replaces pointers. The caller awaits afterwards, never here.
        public Task Replace(CancellationTokenSource call, Task running)
        {
            CancellationTokenSource? replaced;
            Task replacedWork;
            using (_lock.EnterScope())
            {
                replaced = _current;
                replacedWork = _running;
                _current = call;
                _running = running;
            }
            // The superseded source is cancelled outside the lock, so its registered callbacks run
            // without _lock held.
            Cancel(replaced);
            return replacedWork;
        }

        public void Release(CancellationTokenSource call)
        {
            using (_lock.EnterScope())
            {
                if (ReferenceEquals(_current, call))
                {
                    _current = null;
                }
            }
        }

        /// <summary>
        /// Used by Clear. The source stays registered until its own RunAsync finally block releases
        /// it.
        /// </summary>
        public void CancelCurrent()
        {
            CancellationTokenSource? current;
            using (_lock.EnterScope())
            {
                current = _current;
            }
            Cancel(current);
        }

        private static void Cancel(CancellationTokenSource? call)
        {
            // The source belongs to a using block in RunAsync and may already be disposed when
            // another call cancels it, so that exception is ignored.
            try
            {
                call?.Cancel();
            }
            catch (ObjectDisposedException) { }
        }
    }
}
