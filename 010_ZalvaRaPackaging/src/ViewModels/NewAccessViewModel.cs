using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>Creating a peer returns the only install key: shown once, never
/// kept. A transport failure keeps the built request and its identifier, so
/// retrying resends the same one — otherwise a lost answer would create two
/// peers for no reason. Every edit makes a new attempt.</summary>
public sealed partial class NewAccessViewModel : PackagerPageViewModel
{
    // Refusals from the directory, told as such rather than as a form error.
    private static readonly string[] _directoryRefusals =
    [
        "usager_introuvable", "usager_inactif", "usager_sans_upn", "annuaire_injoignable",
    ];

    /// <summary>The Active Directory source, offered when the service lists none.</summary>
    public const string ActiveDirectory = "ad";

    private readonly AccessListViewModel _list;
    private readonly ILogger _logger;

    /// <summary>The attempt that may have come back without an answer worth
    /// believing, with the identifier that redoes it.</summary>
    private PendingCreation? _pending;

    /// <summary>Set once the directory lookup said no directory is configured.</summary>
    private bool _directoryNotConfigured;

    /// <summary>The keep-tunnels choice made before the Admin profile forced it on.</summary>
    private bool _keepTunnelsBeforeAdmin;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsActiveDirectory), nameof(Problem), nameof(IsDirectoryOffered), nameof(DirectoryNote))] [NotifyCanExecuteChangedFor(nameof(CreateCommand), nameof(ChooseFromDirectoryCommand))] private string _subjectSource = ActiveDirectory;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Problem))] [NotifyCanExecuteChangedFor(nameof(CreateCommand))] private string _upn = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Problem))] [NotifyCanExecuteChangedFor(nameof(CreateCommand))] private string _objectGuid = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Problem))] [NotifyCanExecuteChangedFor(nameof(CreateCommand))] private string _subjectId = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Problem))] [NotifyCanExecuteChangedFor(nameof(CreateCommand))] private string _device = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Problem), nameof(IsKeepTunnelsForced), nameof(CanEditKeepTunnels))] [NotifyCanExecuteChangedFor(nameof(CreateCommand))] private string? _profile;
    [ObservableProperty] private bool _isWindows = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Problem))] [NotifyCanExecuteChangedFor(nameof(CreateCommand))] private int _expiryDays = 7;
    [ObservableProperty] private bool _noExpiry;
    [ObservableProperty] private bool _allowKeepTunnelsOnUninstall;
    [ObservableProperty] private bool _allowOwnTunnels;
    [ObservableProperty] private IReadOnlyList<string> _profiles = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanEditRights), nameof(CanEditKeepTunnels))] [NotifyCanExecuteChangedFor(nameof(CreateCommand), nameof(ChooseFromDirectoryCommand))] private bool _isBusy;

    public NewAccessViewModel(PackagerSession session, AccessListViewModel list) : base(session)
    {
        ArgumentNullException.ThrowIfNull(list);
        _list = list;
        _logger = Environment.Loggers.CreateLogger<NewAccessViewModel>();
        Secret = new OneTimeSecretViewModel(Environment);
        Welcome = new WelcomeEditorViewModel(Culture);
        // The welcome editor's own problems block creation, so any change there re-evaluates the
        // form.
        Welcome.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Problem));
            CreateCommand.NotifyCanExecuteChanged();
        };
    }

    public override string Title => Text("Nav_NewAccess");

    /// <summary>Nothing configured: the form offers what it can always offer,
    /// rather than saying nothing can be offered. Whether it creates what that
    /// means is the service's listing, not this one.</summary>
    public IReadOnlyList<string> SubjectSources
        => Session.Capabilities.Subjects.Count == 0 ? [ActiveDirectory] : Session.Capabilities.Subjects;

    public bool IsActiveDirectory => SubjectSource == ActiveDirectory;

    /// <summary>The directory lookup is offered when the API offers it and the
    /// answer so far has not said the directory is absent.</summary>
    public bool IsDirectoryOffered => IsActiveDirectory && Session.Capabilities.CanSearchDirectory && !_directoryNotConfigured;

    public string DirectoryReason => FeatureGate.Reason(Session, "directory");

    /// <summary>Named once the lookup has been asked and had nothing to give:
    /// the gesture disappears and the field says it is filled in by hand.</summary>
    public string DirectoryNote => _directoryNotConfigured && IsActiveDirectory
        ? Text("NewAccess_DirectoryNotConfigured") : string.Empty;

    /// <summary>Why the operator may not create access, if that is so.</summary>
    public string OperateReason => FeatureGate.Reason(Session, "operate");

    /// <summary>The install rights can be edited while nothing is in progress
    /// and the operator may create access.</summary>
    public bool CanEditRights => !IsBusy && FeatureGate.IsAllowed(Session, "operate");

    public bool IsKeepTunnelsForced => string.Equals(Profile, "Admin", StringComparison.Ordinal);

    /// <summary>Choosing the Admin profile grants the right to keep tunnels
    /// on uninstall, so the box cannot say otherwise; any other profile puts
    /// it back to what the operator had chosen.</summary>
    public bool CanEditKeepTunnels => CanEditRights && !IsKeepTunnelsForced;

    /// <summary>Why the Admin profile is not offered, if it is not.</summary>
    public string AdminProfileNote =>
        FeatureGate.IsAllowed(Session, "admin-profile", out var reason) ? string.Empty : reason;

    public OneTimeSecretViewModel Secret { get; }

    /// <summary>The first thing wrong with the form, or empty when it can be sent.</summary>
    public string Problem
    {
        get
        {
            if (!IsUpn(Upn)) return Text("NewAccess_UpnInvalid");
            if (IsActiveDirectory && !Guid.TryParse(ObjectGuid.Trim(), out _)) return Text("NewAccess_GuidInvalid");
            if (!IsActiveDirectory && !ConfiguratorApiClient.IsSubjectId(SubjectId.Trim())) return Text("NewAccess_SubjectInvalid");
            if (!IsDevice(Device)) return Text("NewAccess_DeviceInvalid");
            if (string.IsNullOrEmpty(Profile)) return Text("NewAccess_ProfileMissing");
            // The 1 to 365 day range matters only when an expiry is asked for.
            if (!NoExpiry && (ExpiryDays < 1 || ExpiryDays > 365)) return Text("NewAccess_ExpiryInvalid");
            return Welcome.Problem;
        }
    }

    public WelcomeEditorViewModel Welcome { get; }

    /// <summary>A wrong entry is refused here rather than after a round trip:
    /// one "@" with 1 to 64 characters before it and 1 to 190 after it,
    /// letters, digits and a few punctuation marks only.</summary>
    public static bool IsUpn(string? value)
    {
        var upn = value?.Trim() ?? string.Empty;
        var at = upn.IndexOf('@', StringComparison.Ordinal);
        if (at < 1 || at > 64 || upn.LastIndexOf('@') != at || upn.Length - at - 1 is < 1 or > 190) return false;
        static bool Alnum(char character) =>
            character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';
        static bool Ok(char character) =>
            Alnum(character)
            || character is '.' or '_' or '%' or '+' or '-';
        static bool Domain(char character) => character == '.' || character == '-' || Alnum(character);
        for (var index = 0; index < upn.Length; index++)
        {
            // The local part allows the wider set, the domain part only letters, digits, dots and
            // hyphens. The "@" itself passes only at its own index.
            if (index < at ? !Ok(upn[index]) : !(index == at || Domain(upn[index]))) return false;
        }
        return true;
    }

    public static bool IsDevice(string? value)
    {
        var device = value?.Trim() ?? string.Empty;
        return device.Length is >= 1 and <= 64 && device.All(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_');
    }

    /// <summary>A device name built from the directory's logon name: accents
    /// dropped, anything but letters, digits, dots and underscores turned into
    /// a single separator, upper-cased and numbered after the accesses the
    /// user already has. Empty when nothing usable remains.</summary>
    public static string SuggestDevice(string? logonName, int existingAccesses)
    {
        var cleaned = new StringBuilder();
        foreach (var character in (logonName ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            // FormD splits an accented letter into its base and a combining mark. Dropping the
            // mark turns "é" into "e".
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            // Only ASCII letters and digits are kept, which is narrower than the check in
            // IsDevice, so any other letter becomes a separator.
            var kept = char.IsAsciiLetterOrDigit(character) || character is '.' or '_' ? char.ToUpperInvariant(character) : '-';
            // A separator is added only after a kept character that is not itself a separator.
            // Runs collapse to one, and none opens the name.
            if (kept != '-' || cleaned.Length > 0 && cleaned[^1] != '-') cleaned.Append(kept);
        }
        // A negative count counts as none. Two existing accesses give "-03", and 99 give "-100".
        var suffix = "-" + (Math.Max(0, existingAccesses) + 1).ToString("00", CultureInfo.InvariantCulture);
        var head = cleaned.ToString().Trim('-', '.', '_');
        if (head.Length == 0) return string.Empty;
        // The head is cut so head plus suffix fits 64 characters. With "-03", at most 61
        // characters are kept, and separators left at the cut are removed.
        var device = head[..Math.Min(head.Length, 64 - suffix.Length)].TrimEnd('-', '.', '_') + suffix;
        // The result is checked once more so a suggestion can never fail the form's own device
        // rule.
        return IsDevice(device) ? device : string.Empty;
    }

    public override void OnEnter()
    {
        RefreshDirectory();
        OnPropertyChanged(nameof(OperateReason));
        OnPropertyChanged(nameof(AdminProfileNote));
        OnPropertyChanged(nameof(SubjectSources));
        OnPropertyChanged(nameof(CanEditRights));
        OnPropertyChanged(nameof(CanEditKeepTunnels));
        // Profiles load once per tenant. A tenant change empties the list, so the next visit loads
        // again.
        if (Profiles.Count == 0 && Session.HasTenant && LoadProfilesCommand.CanExecute(null))
            LoadProfilesCommand.Execute(null);
    }

    /// <summary>
    /// The one-time key is not shown again after leaving the page.
    /// </summary>
    public override void OnLeave() => Secret.Clear();

    public override void OnTenantChanged()
    {
        Profiles = [];
        Profile = null;
        Secret.Clear();
        Error = null;
        Status = string.Empty;
        // A pending attempt belongs to the previous tenant and must not be replayed against the
        // new one.
        _pending = null;
        _directoryNotConfigured = false;
        RefreshDirectory();
    }

    partial void OnProfileChanged(string? oldValue, string? newValue)
    {
        // The operator's own choice is saved only when entering Admin and restored only when
        // leaving it. Admin to Admin does nothing, so the saved value is never overwritten with
        // the forced true.
        var wasForced = string.Equals(oldValue, "Admin", StringComparison.Ordinal);
        if (IsKeepTunnelsForced && !wasForced)
        {
            _keepTunnelsBeforeAdmin = AllowKeepTunnelsOnUninstall;
            AllowKeepTunnelsOnUninstall = true;
        }
        else if (!IsKeepTunnelsForced && wasForced)
        {
            AllowKeepTunnelsOnUninstall = _keepTunnelsBeforeAdmin;
        }
    }

    [RelayCommand(CanExecute = nameof(CanChooseFromDirectory))]
    private async Task ChooseFromDirectoryAsync(CancellationToken cancellationToken)
    {
        var picker = new DirectoryPickerViewModel(Session);
        try
        {
            var chosen = await Environment.Dialogs.PickDirectoryUserAsync(picker, cancellationToken);
            // This is recorded even when the dialog was cancelled, since the lookup has already
            // said no directory exists.
            if (picker.IsDirectoryNotConfigured) _directoryNotConfigured = true;
            // A user without a sign-in name or with an empty identifier is ignored, because the
            // form could not be sent for them.
            if (chosen && picker.Chosen is { Upn: { } upn } user && user.AccountGuid != Guid.Empty)
            {
                // A user from the directory is an Active Directory subject,
                // whatever source was chosen before.
                SubjectSource = ActiveDirectory;
                Upn = upn;
                ObjectGuid = user.AccountGuid.ToString("D", CultureInfo.InvariantCulture);
                // A device name the operator already typed is kept.
                if (Device.Trim().Length == 0) Device = SuggestDevice(user.SamAccountName, user.ExistingAccesses ?? 0);
                Error = null;
                Status = Text("NewAccess_DirectoryChosen");
            }
        }
        finally
        {
            // The picker's results are cleared and the gesture's availability is re-read whether
            // the dialog succeeded, failed or was cancelled.
            picker.Clear();
            RefreshDirectory();
        }
    }

    private bool CanChooseFromDirectory() => !IsBusy && IsDirectoryOffered && FeatureGate.IsAllowed(Session, "directory");

    private void RefreshDirectory()
    {
        OnPropertyChanged(nameof(IsDirectoryOffered));
        OnPropertyChanged(nameof(DirectoryReason));
        OnPropertyChanged(nameof(DirectoryNote));
        ChooseFromDirectoryCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task LoadProfilesAsync(CancellationToken cancellationToken)
    {
        var answer = await Session.Api.ListProfilesAsync(cancellationToken);
        PackagerLog.ApiCall(_logger, "list-profiles", answer.Status, answer.HttpStatus, answer.Code, Session.Tenants.HeaderValue);
        if (!answer.IsSuccess) { this.ShowApiError(answer, LoadProfilesAsync); return; }
        var admin = FeatureGate.IsAllowed(Session, "admin-profile");
        // Without the admin-profile right, Admin is left out of the list, so it cannot be picked.
        Profiles = answer.Value.Select(profile => profile.Name).Where(name => admin || !string.Equals(name, "Admin", StringComparison.Ordinal)).ToList();
        // An existing choice is kept. A single profile is chosen for the operator.
        Profile ??= Profiles.Count == 1 ? Profiles[0] : null; // none or several: the operator chooses
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        Error = null;
        Status = string.Empty;
        Secret.Clear(); // a second peer must not display the first one's key
        // The expiry date is built from a fixed instant so the fingerprint depends only on the day
        // count, not on the clock. Sending the same form twice gives the same hash: seven days
        // always gives the epoch plus seven days, whenever it is pressed.
        var fingerprint = Fingerprint(BuildRequest(DateTimeOffset.UnixEpoch));
        if (_pending is null || !string.Equals(_pending.Fingerprint, fingerprint, StringComparison.Ordinal))
            _pending = new PendingCreation(fingerprint, Guid.NewGuid(), BuildRequest(Environment.Time.GetUtcNow()));
        var pending = _pending;
        try
        {
            var answer = await Session.Api.CreatePeerAsync(pending.Request, pending.Key, cancellationToken);
            PackagerLog.ApiCall(_logger, "create-peer", answer.Status, answer.HttpStatus, answer.Code, Session.Tenants.HeaderValue, answer.Value?.Id);
            FeatureGate.Observe(Session, "operate", answer);
            if (!answer.IsSuccess)
            {
                // Only a transport failure or a timeout leaves doubt about whether the peer was
                // created, so only those keep the pending attempt. Any other failure is a definite
                // answer, and the next press starts over with a new key.
                if (answer.Status != ApiCallStatus.Network) _pending = null;
                // A directory refusal is shown as a refusal. Only an unreachable directory offers
                // a retry, because the other refusals would give the same answer again.
                if (_directoryRefusals.Any(answer.Is))
                    ShowMessage(Text("NewAccess_NotCreated", ApiErrorText.Describe(answer, Culture, Environment.ProductName)), answer.Code,
                        retry: answer.Is("annuaire_injoignable") ? CreateAsync : null);
                else
                    this.ShowApiError(answer, answer.Status == ApiCallStatus.Network ? CreateAsync : null);
                return;
            }
            // The peer exists now. Dropping the attempt makes an identical form create a second
            // peer rather than replay the first one.
            _pending = null;
            var created = answer.Value;
            // The list shows the new peer without reloading.
            _list.Update(created.Id, created);
            // Shown once: the install key, or else the link.
            if (created.InstallKey is { } key) Secret.Show(key, Text("Action_InstallKeyLabel"), "install-key");
            else if (created.Link is { } link) Secret.Show(link, Text("Action_LinkLabel"), "link");
            Status = Text("NewAccess_Created");
            // Clearing the device changes the fingerprint, and a second access for the same user
            // needs its own device name.
            Device = string.Empty;
        }
        finally { IsBusy = false; }
    }

    private bool CanCreate() => !IsBusy && FeatureGate.IsAllowed(Session, "operate") && Problem.Length == 0;

    private static string Fingerprint(NewPeerRequest request)
        => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, ApiJsonContext.Default.NewPeerRequest)));

    /// <summary>
    /// A non-Windows platform sends neither an expiry nor install rights, whatever the boxes say.
    /// </summary>
    private NewPeerRequest BuildRequest(DateTimeOffset now) => new()
    {
        SubjectSource = SubjectSource,
        Upn = Upn.Trim(),
        ObjectGuid = IsActiveDirectory ? ObjectGuid.Trim() : null,
        SubjectId = IsActiveDirectory ? null : SubjectId.Trim(),
        Device = Device.Trim(),
        Profile = Profile,
        Platform = IsWindows ? "windows" : "other",
        InstallKeyNoExpiry = IsWindows && NoExpiry ? true : null,
        InstallKeyExpiresAt = IsWindows && !NoExpiry ? now.AddDays(ExpiryDays) : null,
        Welcome = Welcome.ToCreation(),
        InstallRights = IsWindows
            ? new InstallRights { AllowKeepTunnelsOnUninstall = AllowKeepTunnelsOnUninstall, AllowOwnTunnels = AllowOwnTunnels }
            : null,
    };

    /// <param name="Fingerprint">The hash of the request without its expiry
    /// date, which tells a retry from an edited form.</param>
    private sealed record PendingCreation(string Fingerprint, Guid Key, NewPeerRequest Request);
}
