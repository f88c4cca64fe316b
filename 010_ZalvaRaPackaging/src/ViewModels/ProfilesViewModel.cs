/*
 * Lists the admin profiles the open tenant may see, loads the destination groups that editors
 * offer, and runs creating, editing, saving and deleting profiles through the session API. A load
 * fetches profiles first and destinations second. A failed profile call ends the load, while a
 * failed destination call still lists the profiles with an empty catalogue. Every API answer is
 * logged, and each profile answer also goes to the feature gate, which decides whether writes are
 * allowed. A tenant switch drops the items, editor, catalogue and loaded flag, so the next entry
 * reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// The profiles of the open tenant and those shared by all tenants. System
/// profiles cannot be changed and are listed read-only. The server names the
/// groups a profile can place traffic in.
/// </summary>
public sealed partial class ProfilesViewModel : PackagerPageViewModel
{
    /// <summary>
    /// Key under which the card-view choice is stored and read back.
    /// </summary>
    public const string ListKey = "profiles";

    private readonly ILogger _logger;

    public ObservableCollection<ProfileItemViewModel> Items { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private ProfileEditorViewModel? _editor;

    [ObservableProperty]
    private bool _isCardView;

    /// <summary>
    /// A running call disables Load, New and Save through this flag. Delete has no CanExecute, so
    /// it checks CanWrite itself.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadCommand), nameof(NewCommand), nameof(SaveCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isLoaded;

    /// <summary>
    /// The groups the server advertises — the only destinations a profile may
    /// place traffic in.
    /// </summary>
    private IReadOnlyList<DestinationRecord> _catalogue = [];

    public ProfilesViewModel(PackagerSession session)
        : base(session)
    {
        _logger = Environment.Loggers.CreateLogger<ProfilesViewModel>();
        // Setting the field directly skips OnIsCardViewChanged, so building the view model does
        // not write the stored choice back.
        _isCardView = LoadCardView(ListKey);
    }

    public override string Title => Text("Nav_Profiles");

    public bool CanManage => FeatureGate.IsAllowed(Session, FeatureKeys.Profiles);

    /// <summary>
    /// Why a change is refused, when none can be made.
    /// </summary>
    public string ManageReason => FeatureGate.Reason(Session, FeatureKeys.Profiles);

    public override void OnEnter()
    {
        // CanManage and ManageReason are computed from the gate with no notification of their own,
        // so they are re-raised on each entry.
        OnPropertyChanged(nameof(CanManage));
        OnPropertyChanged(nameof(ManageReason));
        NewCommand.NotifyCanExecuteChanged();

        // Loads only once per tenant, and only when the gate allows managing profiles.
        if (!IsLoaded && CanManage && LoadCommand.CanExecute(null))
        {
            LoadCommand.Execute(null);
        }
    }

    public override void OnTenantChanged()
    {
        Items.Clear();
        Editor = null;
        _catalogue = [];
        // Clearing IsLoaded makes the next OnEnter load for the new tenant.
        IsLoaded = false;
        Error = null;
        Status = string.Empty;
    }

    partial void OnIsCardViewChanged(bool value) => SaveCardView(ListKey, value);

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        Error = null;
        try
        {
            var profiles = await Session.Api.AdminListProfilesAsync(cancellationToken);
            Logged("list-admin-profiles", profiles);
            // The gate sees the answer before the success check, so a refusal can change what
            // CanManage reports.
            FeatureGate.Observe(Session, FeatureKeys.Profiles, profiles);
            if (!profiles.IsSuccess)
            {
                ShowApiError(profiles, LoadAsync);
                return;
            }

            var catalogue = await Session.Api.ListDestinationsAsync(cancellationToken);
            Logged("list-destinations", catalogue);
            // A failed catalogue leaves the groups empty but does not stop listing the profiles.
            _catalogue = catalogue.IsSuccess ? catalogue.Value : [];
            if (!catalogue.IsSuccess)
            {
                ShowApiError(catalogue, LoadAsync);
            }

            Items.Clear();
            // Keeps shared profiles (null Tenant) and those whose Tenant equals the session's
            // tenant header value. For header "t1", the tenants null, "t1" and "t2" keep the first
            // two.
            foreach (var profile in profiles.Value.Where(
                profile => profile.Tenant is null || profile.Tenant == Session.Tenants.HeaderValue))
            {
                Items.Add(NewItem(profile));
            }

            IsLoaded = true;
        }
        finally
        {
            // Runs on the early return as well, so IsBusy never stays set after a failure.
            IsBusy = false;
        }
    }

    private bool CanLoad() => !IsBusy && Session.HasTenant;

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void New() => Editor = Watch(new ProfileEditorViewModel(Culture, null, _catalogue));

    [RelayCommand]
    private void Edit(ProfileItemViewModel? item)
    {
        if (item is not null)
        {
            Editor = Watch(new ProfileEditorViewModel(Culture, item.Profile, _catalogue));
        }
    }

    [RelayCommand]
    private void CancelEdit() => Editor = null;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // Not null here, because CanSave requires an Editor whose IsValid is true.
        var editor = Editor!;
        IsBusy = true;
        Error = null;
        try
        {
            var request = editor.ToRequest();
            // A new editor creates the profile; otherwise the update is sent under the editor's
            // Name.
            var saved = editor.IsNew
                ? await Session.Api.CreateProfileAsync(request, cancellationToken)
                : await Session.Api.UpdateProfileAsync(editor.Name, request, cancellationToken);
            Logged(editor.IsNew ? "create-profile" : "update-profile", saved);
            FeatureGate.Observe(Session, FeatureKeys.Profiles, saved);
            if (!saved.IsSuccess)
            {
                ShowApiError(saved, null);
                return;
            }

            // The item is swapped for one built from the server's answer, so the list shows what
            // was stored.
            Replace(saved.Value);
            Editor = null;
            Status = Text("Profile_Saved");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanSave() => !IsBusy && Editor is { IsValid: true } && CanWrite();

    [RelayCommand]
    private async Task DeleteAsync(ProfileItemViewModel? item, CancellationToken cancellationToken)
    {
        // Repeats the checks a CanExecute would make, since list actions call this command
        // directly. System profiles are never deleted.
        if (item is null || item.Profile.IsSystem == true || !CanWrite())
        {
            return;
        }

        var decision = new ConfirmationRequest(
            Text("Profile_Delete"), Text("Profile_DeleteConfirm", item.Name),
            Text("Profile_Delete"), Text("Common_Cancel"), true);
        if (!await Environment.Confirmations.ConfirmAsync(decision, cancellationToken))
        {
            return;
        }

        // Nothing is sent unless the user confirms.
        var deleted = await Session.Api.DeleteProfileAsync(item.Name, cancellationToken);
        Logged("delete-profile", deleted);
        FeatureGate.Observe(Session, FeatureKeys.Profiles, deleted);
        if (!deleted.IsSuccess)
        {
            ShowApiError(deleted, null);
            return;
        }

        // The item is removed locally only after the server reports success.
        Items.Remove(item);
        Status = Text("Profile_Deleted");
    }

    private bool CanWrite() => !IsBusy && FeatureGate.IsAllowed(Session, FeatureKeys.Profiles);

    private ProfileEditorViewModel Watch(ProfileEditorViewModel editor)
    {
        // Any property change on the editor re-queries CanSave, so validity edits enable or
        // disable saving.
        editor.PropertyChanged += (_, _) => SaveCommand.NotifyCanExecuteChanged();
        return editor;
    }

    private ProfileItemViewModel NewItem(AdminProfile profile)
    {
        var item = new ProfileItemViewModel(profile, Culture);
        // System profiles get a view label and others an edit label, but both open the same
        // editor.
        List<ListAction> actions =
        [
            new ListAction(
                Text(profile.IsSystem == true ? "List_ActionView" : "List_ActionEdit"),
                new RelayCommand(() => Edit(item)),
                false),
        ];
        // A null IsSystem counts as not system, so such profiles get a delete action.
        if (profile.IsSystem != true)
        {
            actions.Add(new ListAction(
                Text("Profile_Delete"),
                new AsyncRelayCommand(() => DeleteCommand.ExecuteAsync(item)),
                true));
        }

        item.SetActions(actions);
        return item;
    }

    private void Replace(AdminProfile profile)
    {
        // Profiles are matched by Name. An unmatched one is appended, and a matched one keeps its
        // position.
        var existing = Items.FirstOrDefault(item => item.Name == profile.Name);
        var replacement = NewItem(profile);
        if (existing is null)
        {
            Items.Add(replacement);
        }
        else
        {
            Items[Items.IndexOf(existing)] = replacement;
        }
    }

    /// <summary>
    /// Records the function, the answer's status, HTTP status and code, and the tenant header
    /// value.
    /// </summary>
    private void Logged<T>(string function, ApiAnswer<T> answer) =>
        PackagerLog.ApiCall(_logger, function, answer.Status, answer.HttpStatus, answer.Code,
            Session.Tenants.HeaderValue);
}
