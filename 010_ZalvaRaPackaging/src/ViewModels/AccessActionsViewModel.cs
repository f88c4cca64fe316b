using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// The whole management repertory for the selected profile - publish, enrollment material, welcome
/// screen, suspend/resume/revoke/purge and overall revocation. Every action works on the selected
/// record, and its result is forwarded to the list so that the grid never shows a superseded record.
/// </summary>
public sealed partial class AccessActionsViewModel : PackagerPageViewModel
{
    private readonly AccessListViewModel _list;
    private readonly ILogger _logger;

    public const int RevokeAllListed = 20;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private IReadOnlyList<AccessItemViewModel> _revokeAllPreview = [];

    /// <summary>
    /// The validity window of the installation key the button issues - days counted from the moment
    /// it is pressed, clamped to 1 to 365 when sent. <see cref="InstallKeyNoExpiry"/> switches it off.
    /// </summary>
    [ObservableProperty] private int _installKeyDays = 7;

    /// <summary>
    /// Whether the key is issued without an expiry date at all. The default is <b>off</b>. When it is
    /// on, the day count is left out of the request.
    /// </summary>
    [ObservableProperty] private bool _installKeyNoExpiry;

    /// <summary>
    /// The two rights the issued key carries. Seeded from the profile's record; they are only sent
    /// when the record already carried rights or the administrator changed one of the two.
    /// </summary>
    [ObservableProperty]
    private bool _allowKeepTunnelsOnUninstall;

    [ObservableProperty]
    private bool _allowOwnTunnels;

    /// <summary>Whether the profile's record has already carried a rights object when it was shown.</summary>
    private bool _rightsKnown;

    /// <summary>
    /// Whether the administrator has touched one of the two toggles — the switch that decides
    /// whether the request takes them, even where the record itself has none yet.
    /// </summary>
    private bool _rightsEdited;

    /// <summary>Guards the toggles against reacting to changes made by LOADING a record.</summary>
    private bool _loadingRights;

    public AccessActionsViewModel(PackagerSession session, AccessListViewModel list) : base(session)
    {
        ArgumentNullException.ThrowIfNull(list);
        _list = list;
        _logger = Environment.Loggers.CreateLogger<AccessActionsViewModel>();

        Secret = new OneTimeSecretViewModel(Environment);
        Welcome = new WelcomeEditorViewModel(Culture);
        // Saving depends on the editor's validity, so every change in the editor re-evaluates the
        // save command.
        Welcome.PropertyChanged += (_, _) => SaveWelcomeCommand.NotifyCanExecuteChanged();
        list.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AccessListViewModel.Selected))
                OnTargetChanged();
        };
    }

    public override string Title => Text("Nav_Actions");
    public AccessItemViewModel? Target => _list.Selected;
    public bool HasTarget => Target is not null;
    public string NoTargetText => HasTarget ? string.Empty : Text("Actions_NoTarget");

    public string OperateReason => Reason("operate");
    public string RevokeReason => Reason("revoke");

    /// <summary>Whether the rights row can be adjusted at all: exactly when a new installation key can be issued.</summary>
    public bool CanEditRights => CanNewInstallKey();

    // The keep-tunnels right is further closed for administrator profiles and for preinstalled rights.
    public bool CanEditKeepTunnels => CanEditRights && !Target!.IsAdminProfile && Target.Record.InstallRights?.EditPreinstalled != true;

    /// <summary>One-time material - the minted key or link - and the place it currently lives.</summary>
    public OneTimeSecretViewModel Secret { get; }

    public WelcomeEditorViewModel Welcome { get; }

    public override void OnEnter()
        => OnTargetChanged();

    public override void OnLeave()
    {
        Secret.Clear();
        // Only this page clears the secret here on leaving, so a key or link is never still on
        // screen after navigating away and back.
        Secret.Field?.Hide();          // do not carry the screen state into the next navigation
    }

    public override void OnTenantChanged()
    {
        Secret.Clear();
        Error = null;
        Status = string.Empty;
        OnTargetChanged();
    }

    /// <summary>
    /// A change made while a record is loading never sets the flag; a user change sets it and only
    /// LoadRights clears it again, so it survives until the next record or the next issued key.
    /// </summary>
    partial void OnAllowKeepTunnelsOnUninstallChanged(bool value) => _rightsEdited |= !_loadingRights;

    partial void OnAllowOwnTunnelsChanged(bool value) => _rightsEdited |= !_loadingRights;

    /// <summary>Publishes the selected Windows profile.</summary>
    [RelayCommand(CanExecute = nameof(CanPublish))]
    private Task PublishAsync(CancellationToken cancellationToken)
        => RunAsync("operate", "publish", id => Session.Api.PublishPeerAsync(id, cancellationToken), "Action_Published");

    private bool CanPublish()
        => CanAct("operate") && Target!.IsWindows && !Target.IsRevoked && !Target.IsSuspended;

    /// <summary>Mints a fresh installation key. Shown once; re-mintable.</summary>
    [RelayCommand(CanExecute = nameof(CanNewInstallKey))]
    private Task NewInstallKeyAsync(CancellationToken cancellationToken)
    {
        // The rights go out only where the record already carried them or the administrator changed
        // one of the two; otherwise no rights object is sent at all.
        InstallRights? rights = !_rightsKnown && !_rightsEdited
            ? null
            : new InstallRights
            {
                AllowKeepTunnelsOnUninstall = AllowKeepTunnelsOnUninstall,
                AllowOwnTunnels = AllowOwnTunnels,
            };
        // With no expiry the day count is not sent. Otherwise the days are clamped when sent: 0
        // becomes 1 day, 400 becomes 365, so the expiry is always between one day and one year
        // after the button press.
        var request = InstallKeyNoExpiry
            ? new InstallKeyRequest { InstallKeyNoExpiry = true, InstallRights = rights }
            : new InstallKeyRequest
            {
                InstallKeyExpiresAt = Environment.Time.GetUtcNow().AddDays(Math.Clamp(InstallKeyDays, 1, 365)),
                InstallRights = rights,
            };
        return RunAsync("operate", "install-key", id => Session.Api.NewInstallKeyAsync(id, request, cancellationToken),
            "Action_InstallKeyCreated", record =>
            {
                // Bind the rights the server returned with the new key.
                LoadRights(record.InstallRights);
                if (record.InstallKey is { } key)
                    Secret.Show(key, Text("Action_InstallKeyLabel"), "install-key");
            });
    }

    /// <summary>
    /// Seeds the rights editor from a record. Resets the edit flag and keeps the toggles from
    /// reacting to their own programmatic changes, so that data alone never counts as user intent.
    /// </summary>
    private void LoadRights(EffectiveInstallRights? rights)
    {
        // The flag must be set before the toggles are assigned, or their change handlers would
        // mark the loaded values as user edits; finally clears it even if an assignment throws.
        _loadingRights = true;
        try
        {
            _rightsKnown = rights is not null;
            _rightsEdited = false;
            AllowKeepTunnelsOnUninstall = rights?.AllowKeepTunnelsOnUninstall ?? false;
            AllowOwnTunnels = rights?.AllowOwnTunnels ?? false;
        }
        finally { _loadingRights = false; }
    }

    /// <summary>
    /// Installation keys follow the publish gate: Windows, not revoked, not suspended, and allowed
    /// to operate.
    /// </summary>
    private bool CanNewInstallKey() => CanPublish();

    /// <summary>Asks the server for a fresh link for a non-Windows target.</summary>
    [RelayCommand(CanExecute = nameof(CanRelink))]
    private Task RelinkAsync(CancellationToken cancellationToken)
        => RunAsync("operate", "relink", id => Session.Api.RelinkPeerAsync(id, cancellationToken),
            "Action_LinkCreated", record =>
            {
                if (record.Link is { } link)
                    Secret.Show(link, Text("Action_LinkLabel"), "link");
            });

    // The same gate as publish, for targets that are not Windows.
    private bool CanRelink()
        => CanAct("operate") && !Target!.IsWindows && !Target.IsRevoked && !Target.IsSuspended;

    [RelayCommand(CanExecute = nameof(CanSaveWelcome))]
    private Task SaveWelcomeAsync(CancellationToken cancellationToken)
    {
        WelcomeData welcome = Welcome.ToRequest();
        return RunAsync("operate", "welcome", id => Session.Api.UpdateWelcomeAsync(id, welcome, cancellationToken),
            "Action_WelcomeSaved");
    }

    private bool CanSaveWelcome() => CanAct("operate") && !Target!.IsRevoked && Welcome.IsValid;

    [RelayCommand(CanExecute = nameof(CanClearWelcome))]
    private async Task ClearWelcomeAsync(CancellationToken cancellationToken)
    {
        AccessItemViewModel target = Target!;
        if (!await ConfirmAsync("Action_ClearWelcome", "Action_ClearWelcomeConfirm", cancellationToken) || Target?.Id != target.Id)
            return;
        await RunAsync("operate", "clear-welcome", id => Session.Api.ClearWelcomeAsync(id, cancellationToken),
            "Action_WelcomeCleared");
    }

    private bool CanClearWelcome()
        => CanAct("operate") && !Target!.IsRevoked;

    [RelayCommand(CanExecute = nameof(CanSuspend))]
    private async Task SuspendAsync(CancellationToken cancellationToken)
    {
        AccessItemViewModel target = Target!;
        if (!await ConfirmAsync("Action_Suspend", "Action_SuspendConfirm", cancellationToken) || Target?.Id != target.Id)
            return;
        await RunAsync("revoke", "suspend", id => Session.Api.SuspendPeerAsync(id, cancellationToken), "Action_Suspended");
    }

    // Revoke grant plus a target that is neither revoked nor suspended.
    private bool CanSuspend()
        => CanAct("revoke") && !Target!.IsRevoked && !Target.IsSuspended;

    [RelayCommand(CanExecute = nameof(CanResume))]
    private Task ResumeAsync(CancellationToken cancellationToken)
        => RunAsync("operate", "resume", id => Session.Api.ResumePeerAsync(id, cancellationToken), "Action_Resumed");

    private bool CanResume()
        => CanAct("operate") && Target!.IsSuspended;

    [RelayCommand(CanExecute = nameof(CanRevoke))]
    private async Task RevokeAsync(CancellationToken cancellationToken)
    {
        AccessItemViewModel target = Target!;
        if (!await ConfirmAsync("Action_Revoke", "Action_RevokeConfirm", cancellationToken, destructive: true) || Target?.Id != target.Id)
            return;
        await RunAsync("revoke", "revoke", id => Session.Api.RevokePeerAsync(id, cancellationToken), "Action_Revoked");
    }

    // The permanent end of life: revoke grant and a target that is not revoked yet.
    private bool CanRevoke()
        => CanAct("revoke") && !Target!.IsRevoked;

    /// <summary>
    /// Physically removes a <b>revoked</b> record from the register. On success the row leaves the
    /// grid; a gone record must not linger to look like an open grant.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPurge))]
    private async Task PurgeAsync(CancellationToken cancellationToken)
    {
        // The target is captured before the dialog awaits, so a selection change while the user
        // decides cannot redirect the purge to another row.
        AccessItemViewModel target = Target!;
        if (!await ConfirmAsync("Action_Purge", "Action_PurgeConfirm", cancellationToken, destructive: true))
            return;

        IsBusy = true;
        Error = null;
        try
        {
            ApiAnswer<bool> answer = await Session.Api.PurgePeerAsync(target.Id, cancellationToken);
            this.Logged("purge", answer, target.Id);
            FeatureGate.Observe(Session, "revoke", answer);
            if (!answer.IsSuccess)
            {
                this.ShowApiError(answer);
                return;
            }
            // Passing null takes the row out of the grid instead of replacing it, since the record
            // no longer exists.
            _list.Update(target.Id, null);               // the grid must not offer a record that is gone
            Status = Text("Action_Purged");
        }
        finally { IsBusy = false; NotifyCommands(); }
    }

    // Revoke-grant plus a *revoked* target — the one state delete is defined for at all.
    private bool CanPurge()
        => CanAct("revoke") && Target!.IsRevoked;

    [RelayCommand(CanExecute = nameof(CanRevokeAll))]
    private async Task RevokeAllAsync(CancellationToken cancellationToken)
    {
        // Captured once, so every step below works on the profile selected when the command
        // started, even if the selection changes during the awaits.
        AccessItemViewModel target = Target!;
        IsBusy = true;
        Error = null;
        Status = string.Empty;
        // The old preview is cleared first, so a failed listing never leaves a previous user's
        // profiles on screen.
        RevokeAllPreview = [];
        // IsBusy is already set here, so this turns off every command for the duration of the
        // preview, the dialog and the revocation.
        NotifyCommands();

        try
        {
            // The preview lists what revoke-all will reach: by account every profile of the object GUID,
            // otherwise every profile of the same subject; revoked ones are left out.
            bool byAccount = IsAccount(target.Record, out Guid objectGuid);
            ApiAnswer<IReadOnlyList<PeerRecord>> listed = await Session.Api.ListPeersAsync(
                byAccount ? objectGuid.ToString("D", CultureInfo.InvariantCulture) : null, cancellationToken);
            this.Logged("revoke-all-preview", listed, target.Id);
            if (!listed.IsSuccess)
            {
                this.ShowApiError(listed);
                return;
            }
            // A profile is listed only if it is not revoked and, by account, parses to the same
            // object GUID; otherwise source and id must both match ordinally. The list call
            // filters by GUID only when byAccount, so the subject case relies on this filter
            // alone.
            // Administrator profiles come first, so they fall inside the first RevokeAllListed
            // lines of the confirmation text.
            RevokeAllPreview = listed.Value
                .Where(record => record.Status != "revoked" &&
                                 (byAccount ? IsAccount(record, out Guid recordGuid) && recordGuid == objectGuid
                                            : IsSameSubject(record, target.Record)))
                .Select(record => new AccessItemViewModel(record.WithoutSecrets(), Culture))
                .OrderByDescending(item => item.IsAdminProfile)  // administrator profiles come first in the list
                .ToList();

            // With nothing left to revoke, no dialog is shown and no revoke request is sent.
            if (RevokeAllPreview.Count == 0)
            {
                Status = Text("Action_RevokeAllNothing", target.Upn);
                return;
            }

            var request = new ConfirmationRequest(
                Text("Action_RevokeAllUser"), RevokeAllMessage(target, RevokeAllPreview),
                Text("Action_RevokeAllUser"), Text("Common_Cancel"), true);
            if (!await Environment.Confirmations.ConfirmAsync(request, cancellationToken))
                return;

            // An account is revoked by its object GUID, any other subject by its source and id.
            ApiAnswer<int> answer = byAccount
                ? await Session.Api.RevokeAllForUserAsync(objectGuid, cancellationToken)
                : await Session.Api.RevokeAllForSubjectAsync(target.Record.SubjectSource, target.Record.SubjectId, cancellationToken);
            this.Logged("revoke-all", answer, target.Id);
            FeatureGate.Observe(Session, "revoke", answer);
            if (!answer.IsSuccess)
            {
                this.ShowApiError(answer);
                return;
            }

            Status = Text("Action_RevokedAll", answer.Value);
            // The whole list is reloaded instead of updated row by row, because the answer carries
            // only a count, not the changed records.
            await _list.LoadCommand.ExecuteAsync(null);
        }
        finally
        {
            IsBusy = false;
            NotifyCommands();
        }
    }

    /// <summary>
    /// Unlike CanAct, the admin-profile grant is not checked here, even when the preview contains
    /// administrator profiles.
    /// </summary>
    private bool CanRevokeAll()
        => !IsBusy && Target is not null && FeatureGate.IsAllowed(Session, "revoke") &&
        // Offered for an account with a parseable object GUID, or for a known subject source with a valid subject id.
        (IsAccount(Target.Record, out _) ||
         ((Target.Record.SubjectSource is { } source && CapabilityMap.KnownSubjects.Contains(source, StringComparer.Ordinal)) &&
          ConfiguratorApiClient.IsSubjectId(Target.Record.SubjectId)));

    /// <summary>Whether the record belongs to a directory account (source "ad" or none) with a parseable object GUID.</summary>
    private static bool IsAccount(PeerRecord record, out Guid objectGuid)
        => Guid.TryParse(record.ObjectGuid, out objectGuid) && record.SubjectSource is null or "ad";

    /// <summary>Whether two records share subject source and subject id.</summary>
    private static bool IsSameSubject(PeerRecord record, PeerRecord target)
        => string.Equals(record.SubjectSource, target.SubjectSource, StringComparison.Ordinal) &&
           string.Equals(record.SubjectId, target.SubjectId, StringComparison.Ordinal);

    private string RevokeAllMessage(AccessItemViewModel target, IReadOnlyList<AccessItemViewModel> affected)
    {
        var message = new StringBuilder(Text("Action_RevokeAllPreview", target.Upn, affected.Count));
        // At most RevokeAllListed lines are listed; with 27 profiles 20 are listed and one more
        // line counts the other 7.
        foreach (AccessItemViewModel item in affected.Take(RevokeAllListed))
        {
            // Every line names device and profile; administrator profiles get their own wording.
            message.Append(Text("Common_BulletLine", Text(item.IsAdminProfile ? "Action_RevokeAllAdminLine" : "Action_RevokeAllLine",
                item.Device, item.Profile, item.StatusText)));
        }
        if (affected.Count > RevokeAllListed)
            message.Append(Text("Common_BulletLine", Text("Action_RevokeAllMore", affected.Count - RevokeAllListed)));
        // The note is added whenever any affected profile is an administrator profile, even one
        // beyond the listed lines.
        if (affected.Any(item => item.IsAdminProfile))
            message.Append("\n\n").Append(Text("Action_RevokeAllAdminNote"));
        return message.ToString();
    }

    // An administrator profile additionally needs the admin-profile grant.
    private bool CanAct(string feature)
        => !IsBusy && Target is not null && FeatureGate.IsAllowed(Session, feature) &&
           (!Target.IsAdminProfile || FeatureGate.IsAllowed(Session, "admin-profile"));

    /// <summary>
    /// Empty means the action is allowed. The feature's own reason comes first; the admin-profile
    /// reason applies only when there is a target and it is an administrator profile.
    /// </summary>
    private string Reason(string feature)
    {
        if (!FeatureGate.IsAllowed(Session, feature, out string reason))
            return reason;
        AccessItemViewModel? target = Target;
        if (target is null || !target.IsAdminProfile || FeatureGate.IsAllowed(Session, "admin-profile", out string adminReason))
            return string.Empty;
        return adminReason;
    }

    /// <summary>
    /// One action, one discipline: the answer logged and observed, the error shown on failure, and
    /// the result handed back to the grid so the row that was acted on is the row that is shown.
    /// </summary>
    private async Task RunAsync(string feature, string function, Func<Guid, Task<ApiAnswer<PeerRecord>>> call, string doneKey,
        Action<PeerRecord>? done = null)
    {
        // The target is read once before any await, so the server answer is always stored against
        // the row the call was made for, not the current selection.
        AccessItemViewModel target = Target!;
        IsBusy = true;
        Error = null;
        Status = string.Empty;
        // Commands are refreshed right after IsBusy is set, so no second action can start while
        // this one runs.
        NotifyCommands();
        try
        {
            ApiAnswer<PeerRecord> answer = await call(target.Id);
            this.Logged(function, answer, target.Id);
            FeatureGate.Observe(Session, feature, answer);
            if (!answer.IsSuccess)
            {
                this.ShowApiError(answer);
                return;
            }
            // The grid row is replaced before the done callback, so a key or link is shown only
            // after its record is in the list.
            _list.Update(target.Id, answer.Value);
            done?.Invoke(answer.Value);
            Status = Text(doneKey);
        }
        finally { IsBusy = false; NotifyCommands(); }
    }

    /// <summary>Asks for confirmation, naming the target's user.</summary>
    private async Task<bool> ConfirmAsync(string titleKey, string messageKey, CancellationToken cancellationToken,
        bool destructive = false)
    {
        var request = new ConfirmationRequest(Text(titleKey), Text(messageKey, Target?.Upn ?? string.Empty),
            Text(titleKey), Text("Common_Cancel"), destructive);
        return await Environment.Confirmations.ConfirmAsync(request, cancellationToken);
    }

    private void Logged<T>(string function, ApiAnswer<T> answer, Guid id)
        => PackagerLog.ApiCall(_logger, function, answer.Status, answer.HttpStatus, answer.Code, Session.Tenants.HeaderValue, id);

    /// <summary>
    /// Runs on every selection change, on entering the page and on a tenant change; the welcome
    /// editor and the rights are reseeded from the new record, or reset when nothing is selected.
    /// </summary>
    private void OnTargetChanged()
    {
        Secret.Clear();                  // one profile's key is never left over on another's screen
        RevokeAllPreview = [];
        Welcome.Load(Target?.Record.Welcome);
        LoadRights(Target?.Record.InstallRights);
        OnPropertyChanged(nameof(Target));
        OnPropertyChanged(nameof(HasTarget));
        OnPropertyChanged(nameof(NoTargetText));
        NotifyCommands();
    }

    /// <summary>
    /// Every can-execute gate depends on IsBusy, the target and the feature grants, so each command
    /// and each derived property is refreshed together whenever any of these change.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(OperateReason));
        OnPropertyChanged(nameof(RevokeReason));
        OnPropertyChanged(nameof(CanEditRights));
        OnPropertyChanged(nameof(CanEditKeepTunnels));
        PublishCommand.NotifyCanExecuteChanged();
        NewInstallKeyCommand.NotifyCanExecuteChanged();
        RelinkCommand.NotifyCanExecuteChanged();
        SaveWelcomeCommand.NotifyCanExecuteChanged();
        ClearWelcomeCommand.NotifyCanExecuteChanged();
        SuspendCommand.NotifyCanExecuteChanged();
        ResumeCommand.NotifyCanExecuteChanged();
        RevokeCommand.NotifyCanExecuteChanged();
        PurgeCommand.NotifyCanExecuteChanged();
        RevokeAllCommand.NotifyCanExecuteChanged();
    }
}
