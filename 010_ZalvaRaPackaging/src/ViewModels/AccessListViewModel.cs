using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Services;

using System.Windows.Input;
namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
///     Active, suspended and revoked access records for the active tenant.
/// </summary>
public sealed partial class AccessListViewModel : PackagerPageViewModel
{
    // Shared by every tenant and survives tenant switches. This is not tenant data and contains no secret.
    public const string ListKey = "access";

    private readonly ILogger _logger;
    private readonly List<AccessItemViewModel> _all = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private AccessItemViewModel? _selected;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isCardView;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsFilteredEmpty))]
    private bool _isLoaded;

    public AccessListViewModel(PackagerSession session)
        : base(session)
    {
        _logger = Environment.Loggers.CreateLogger<AccessListViewModel>();
        // The field is set directly, so loading the saved layout does not trigger a save back.
        _isCardView = LoadCardView(ListKey);

        Filters = new RecordFilter<AccessItemViewModel>(Culture, ApplyFilter);
        ResetFilters();
    }

    /// <summary>
    ///     Raised when the slide-over actions for the selected record should be shown.
    /// </summary>
    public event EventHandler? ActionsRequested;

    public override string Title => Text("Nav_Access");

    public ObservableCollection<AccessItemViewModel> VisibleItems { get; } = [];

    /// <summary>State and profile filters over the loaded records.</summary>
    public RecordFilter<AccessItemViewModel> Filters { get; private set; }

    /// <summary>State and generated-profile chips above the records.</summary>
    public IReadOnlyList<FilterChip> FilterChips => Filters.Chips;

    /// <summary>True when the shared slide-over has a record to concern itself with.</summary>
    public bool HasSelection => Selected is not null;

    /// <summary>True for a real, empty answer, not before the first load or while one is in progress.</summary>
    public bool IsEmpty => IsLoaded && _all.Count == 0;

    /// <summary>True when the tenant has records but no state/profile chip leaves any for the empty state to show.</summary>
    public bool IsFilteredEmpty => IsLoaded && _all.Count > 0 && VisibleItems.Count == 0;

    /// <summary>Tenant-wide counts by state. It answers the page the first glance asks, without opening a row.</summary>
    public string Summary => Text(
        "Access_Summary", _all.Count(item => item.Record.Status == "active"),
        _all.Count(item => item.IsSuspended), _all.Count(item => item.IsRevoked));

    public bool CanRead => FeatureGate.IsAllowed(Session, "read");

    public string ReadReason => FeatureGate.Reason(Session, "read");

    /// <summary>The whole tenant-wide answer, behind the filtered <see cref="VisibleItems" />.</summary>
    internal IReadOnlyList<AccessItemViewModel> All => _all;

    public override void OnEnter()
    {
        // CanRead and ReadReason are computed, so they are raised again on every entry in case the
        // gate changed while the page was away.
        OnPropertyChanged(nameof(CanRead));
        OnPropertyChanged(nameof(ReadReason));

        // Lazy but automatic: opening the page is the human action here, not repeated entry. A later tenant
        // switch clears both this list and IsLoaded, so the answer is always fetched again.
        if (!IsLoaded && CanRead && LoadCommand.CanExecute(null))
        {
            LoadCommand.Execute(null);
        }
    }

    public override void OnTenantChanged()
    {
        // A load still running for the previous tenant must not fill this tenant's list.
        LoadCommand.Cancel();
        _all.Clear();
        VisibleItems.Clear();
        Selected = null;
        // SearchText is sent to the server by the load, so clearing it keeps the new tenant's
        // first load unfiltered.
        SearchText = string.Empty;
        IsLoaded = false;
        Error = null;
        // A new filter set with no profile chips, so chips from the previous tenant cannot match
        // this tenant's records.
        ResetFilters();
        OnPropertyChanged(nameof(Summary));
    }

    # region Local maintenance

    /// <summary>
    ///     Inserts, updates or removes one local record without another server request. The caller passes a
    ///     presented record or nothing; it never invents an Id or profile name.
    /// </summary>
    internal void Update(Guid id, PeerRecord? record)
    {
        // Secrets are stripped before the record is stored, so a caller may pass a full answer and
        // nothing secret reaches the list.
        record = record?.WithoutSecrets();
        AccessItemViewModel? existing = _all.Find(candidate => candidate.Id == id);

        if (record is null)
        {
            if (existing is not null)
            {
                _all.Remove(existing);
                if (Selected == existing)
                {
                    Selected = null;
                }
            }
        }
        else if (existing is null)
        {
            // New records go first, so an item just created is visible at the top without a
            // reload.
            _all.Insert(0, NewItem(record));
        }
        else
        {
            existing.Record = record;
        }

        // Every branch ends here, so the visible list, counts and empty states always follow one
        // local change.
        ApplyFilter();
    }

    # endregion

    # region Commands

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        Error = null;

        try
        {
            ApiAnswer<IReadOnlyList<PeerRecord>> answer = await Session.Api.ListPeersAsync(SearchText, cancellationToken);
            PackagerLog.ApiCall(_logger, "list-peers", answer.Status, answer.HttpStatus, answer.Code, Session.Tenants.HeaderValue);
            FeatureGate.Observe(Session, "read", answer);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (!answer.IsSuccess)
            {
                // Passing LoadAsync lets the error offer a retry of the same load; the previous
                // records stay as they were.
                ShowApiError(answer, LoadAsync);
                return;
            }

            // Keep the user's place: reloading the answer does not change what they had in hand.
            Guid? selected = Selected?.Id;

            // The old items are replaced, not merged; a record gone from the answer disappears
            // even if it was selected.
            _all.Clear();
            _all.AddRange(answer.Value.Select(NewItem));

            // Only now, against the loaded records.
            RebuildProfileChips();
            ApplyFilter();
            // Find returns null when the previous record is absent from the new answer, which
            // clears the selection instead of keeping a stale item.
            Selected = _all.Find(item => item.Id == selected);
            // Set last, so IsEmpty and IsFilteredEmpty do not report an empty answer while the
            // list is still being filled.
            IsLoaded = true;
        }
        // A load cancelled by a tenant switch ends quietly; the new tenant's load is its own.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        finally
        {
            // Runs on every path, including the error return and cancellation, so LoadCommand can
            // execute again.
            IsBusy = false;
        }
    }

    private bool CanLoad() => !IsBusy && Session.HasTenant;

    [RelayCommand]
    private async Task ViewAsync(AccessItemViewModel? item, CancellationToken cancellationToken)
    {
        if (item is null)
        {
            return;
        }

        // Selected is set before the request, so the slide-over follows the clicked row even if
        // the refresh fails.
        Selected = item;

        ApiAnswer<PeerRecord> answer = await Session.Api.GetPeerAsync(item.Id, cancellationToken);
        PackagerLog.ApiCall(_logger, "get-peer", answer.Status, answer.HttpStatus, answer.Code, Session.Tenants.HeaderValue, item.Id);

        if (answer.IsSuccess)
        {
            item.Record = answer.Value.WithoutSecrets();
            RebuildProfileChips();
            ApplyFilter();
            return;
        }

        // A 404 means the record no longer exists, so it is removed locally before the error is
        // shown.
        if (answer.HttpStatus == 404)
        {
            Update(item.Id, null);
        }

        ShowApiError(answer);
    }

    [RelayCommand]
    private void OpenActions(AccessItemViewModel? item)
    {
        if (item is not null)
        {
            Selected = item;
            ActionsRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private void ShowAll() => Filters.Reset();

    # endregion

    /// <summary>
    /// Saved under the shared key, so the layout choice outlives a tenant switch.
    /// </summary>
    partial void OnIsCardViewChanged(bool value) => SaveCardView(ListKey, value);

    /// <summary>Wraps a record and wires its view and actions entries.</summary>
    private AccessItemViewModel NewItem(PeerRecord record)
    {
        AccessItemViewModel item = new(record, Culture);

        // "View" refreshes the record; "Actions" reveals the slide-over for it.
        item.SetActions(
        [
            new ListAction(Text("List_ActionView"), new AsyncRelayCommand(() => ViewCommand.ExecuteAsync(item))),
            new ListAction(Text("Access_ActionOpenActions"), new RelayCommand(() => OpenActions(item))),
        ]);
        return item;
    }

    private void ResetFilters()
    {
        Filters = new RecordFilter<AccessItemViewModel>(Culture, ApplyFilter)
            .Add("all", Text("List_FilterAll"), _ => true)
            .Add("active", Text("Access_StatusActive"), item => item.Record.Status == "active")
            .Add("suspended", Text("Access_StatusSuspended"), item => item.IsSuspended)
            .Add("revoked", Text("Access_StatusRevoked"), item => item.IsRevoked);
        OnPropertyChanged(nameof(FilterChips));
    }

    /// <summary>Rebuilds state chips, then adds one exact chip per generated profile in the answer.</summary>
    private void RebuildProfileChips()
    {
        // Captured before the fixed group is rebuilt, so a completed load does not discard the chosen state.
        string selected = Filters.Active.Key;
        // This replaces Filters with a new instance holding only the fixed state chips; profile
        // chips from an earlier answer are dropped.
        ResetFilters();

        // Records with no profile are skipped. Duplicates are removed by ordinal comparison, then
        // the list is sorted for display in the current culture.
        foreach (string profile in _all.Select(item => item.Record.Profile).OfType<string>()
                     .Distinct(StringComparer.Ordinal).Order(StringComparer.CurrentCulture))
        {
            Filters.Add(
                $"profile:{profile}", Text("Access_FilterProfile", profile),
                item => string.Equals(item.Record.Profile, profile, StringComparison.Ordinal));
        }

        // This restores the chosen chip. If it was a profile that is absent from the new answer,
        // the outcome depends on RecordFilter.Select.
        Filters.Select(selected);
        OnPropertyChanged(nameof(FilterChips));
    }

    private void ApplyFilter()
    {
        Filters.Apply(_all, VisibleItems);
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsFilteredEmpty));
    }
}
