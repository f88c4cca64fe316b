/*
 * Backs the settings page, where the account, scope, role, tenant, API host, fingerprint and
 * lock-mode texts are recomputed from the shared session on every read, with the no-value text
 * shown when something is absent. Since these are plain getters, Refresh raises change
 * notifications for them; it runs on entry, after a mode change or forget, and through the
 * dispatcher whenever the session reports a change. On entry, the status call fills the API
 * version and simulation flag when a tenant is active. ChangeMode re-seals the open enrolment
 * under the mode picked in the lock setup and stores it, while ForgetAsync confirms first, removes
 * the enrolment through the session and raises Forgotten.
 */
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Settings: account, tenant and API host read-only, certificate fingerprint, language (there is no
/// second language to switch to, which is said rather than hidden), theme, the lock-mode change and
/// forget.
/// </summary>
public sealed partial class SettingsViewModel : PackagerPageViewModel
{
    private readonly ILogger _logger;

    [ObservableProperty]
    public partial string ApiVersion { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SimulationText))]
    public partial bool IsSimulation { get; set; }

    [ObservableProperty]
    public partial LockSetupViewModel Lock { get; set; }

    public SettingsViewModel(PackagerSession session) : base(session)
    {
        _logger = Environment.Loggers.CreateLogger<SettingsViewModel>();
        Lock = NewLock();
        // Posted through the dispatcher so that Refresh, and the notifications it raises, run on
        // the UI thread whatever thread raised Changed.
        session.Changed += (_, _) => Environment.Dispatcher.Post(Refresh);
    }

    public override string Title => Text("Nav_Settings");
    public override bool RequiresSession => false;

    /// <summary>The interface language, named in its own language.</summary>
    public string Language
    {
        get
        {
            // Uses the configured culture when set, else the current UI culture; title-casing
            // turns a native name such as "français (France)" into "Français (France)".
            var culture = Environment.Culture ?? System.Globalization.CultureInfo.CurrentUICulture;
            return culture.TextInfo.ToTitleCase(culture.NativeName);
        }
    }

    /// <summary>There is one language.</summary>
    public string LanguageHint => Text("Settings_LanguageHint");

    /// <summary>The theme follows Windows; this application has no setting of its own beyond that.</summary>
    public string Theme => Text("Settings_ThemeFollowsWindows");

    public bool HasAccount => Session.IsUnlocked;

    public string Account => Session.Configuration?.Account ?? Text("Common_NoValue");

    /// <summary>Where an installed configurator would enrol: globally or for named tenants.</summary>
    public string Scope => Session.Configuration?.Scope switch
    {
        Enrollment.ConfiguratorScope.Global => Text("Settings_ScopeGlobal"),
        Enrollment.ConfiguratorScope.Tenants => Text("Settings_ScopeTenants"),
        Enrollment.ConfiguratorScope.Tenant => Text("Settings_ScopeTenant", Session.Configuration!.Tenant ?? string.Empty),
        _ => Text("Common_NoValue")
    };

    /// <summary>The API role for the active tenant.</summary>
    public string Role => Session.Capabilities.Role ?? Text("Common_NoValue");

    public string Tenant
    {
        get
        {
            var tenant = Session.Tenants.Active;
            // A tenant without a name falls back to its id, so the label then shows the id in both
            // places.
            return tenant is null ? Text("Common_NoValue") : Text("Tenant_Label", tenant.Name ?? tenant.Id, tenant.Id);
        }
    }

    /// <summary>
    /// Tries the configured API URL's host first, then the default routes base, then the no-value
    /// text.
    /// </summary>
    public string ApiHost => Session.Configuration?.ApiUrl.Host ?? Environment.Http.DefaultRoutesBase?.Host ?? Text("Common_NoValue");

    /// <summary>Said where it applies, so a fixture bank is never mistaken for the directory.</summary>
    public string SimulationText => IsSimulation ? Text("Settings_Simulation") : string.Empty;

    public string CertificateFingerprint => Session.CertificateFingerprint ?? Text("Common_NoValue");

    /// <summary>How the stored enrolment is currently locked.</summary>
    public string CurrentMode
    {
        get
        {
            // Each read of this property loads the stored blob again, so the text follows whatever
            // is stored at the moment of the read.
            var blob = Session.StoredBlob(out _);
            var mode = blob is null ? null : LocalLock.ReadMode(blob);
            return mode is null ? Text("Common_NoValue") : ModeText(mode.Value);
        }
    }

    /// <summary>True when the stored mode offers no protection at all and could be changed now.</summary>
    public bool IsCurrentModeWeak
    {
        get
        {
            var blob = Session.StoredBlob(out _);
            var mode = blob is null ? null : LocalLock.ReadMode(blob);
            return mode is not null && LocalLock.IsWeak(mode.Value);
        }
    }

    public string LockNote => Text("Settings_LockNote");

    /// <summary>A mode can be changed once there is an enrolment and it is open; it is re-sealed under it.</summary>
    public bool CanChangeMode => Session.Lock.IsUnlocked && Session.IsUnlocked;

    /// <summary>Fired when the enrolment and its files have been removed.</summary>
    public event EventHandler? Forgotten;

    public override void OnEnter()
    {
        Refresh();
        // The async command blocks concurrent runs by default, so a status call still running from
        // an earlier entry is not started twice.
        if (Session.HasTenant && LoadStatusCommand.CanExecute(null))
        {
            LoadStatusCommand.Execute(null);
        }
    }

    public override void OnLeave() => Lock.Clear();

    [RelayCommand]
    private async Task LoadStatusAsync(CancellationToken cancellationToken)
    {
        if (!Session.HasTenant)
        {
            return;
        }
        var answer = await Session.Api.StatusAsync(cancellationToken);
        // Logged before the success check, so failed calls are recorded too.
        PackagerLog.ApiCall(_logger, "status", answer.Status, answer.HttpStatus, answer.Code, Session.Tenants.HeaderValue);
        if (!answer.IsSuccess)
        {
            return;
        }
        ApiVersion = answer.Value.Version ?? string.Empty;
        // A missing simulation flag counts as not simulated.
        IsSimulation = answer.Value.Simulation ?? false;
    }

    [RelayCommand]
    private void ChangeMode()
    {
        // The command has no CanExecute, so the guard lives here: an incomplete lock setup or a
        // closed enrolment does nothing.
        if (!CanChangeMode || !Lock.IsComplete)
        {
            return;
        }
        try
        {
            var blob = Session.Lock.Reseal(Lock.Selected.Mode, Lock.PasswordValue, Lock.PinValue);
            Environment.Enrollments.ReplaceCurrent(blob);
            // The re-sealed bytes are wiped once they have been handed to ReplaceCurrent.
            CryptographicOperations.ZeroMemory(blob);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or InvalidOperationException)
        {
            // Only the exception's type name is logged and shown, never its message.
            var reason = exception.GetType().Name;
            PackagerLog.FileOperationFailed(_logger, reason);
            ShowMessage(Text("Enroll_SaveFailed"), reason);
            return;
        }
        // A new setup is seeded from the newly stored mode, which also drops the password and PIN
        // typed for the change.
        Lock = NewLock();
        Status = Text("Settings_ModeChanged");
        Refresh();
    }

    [RelayCommand]
    private async Task ForgetAsync(CancellationToken cancellationToken)
    {
        // With neither a stored account nor an open session there is nothing to forget, so no
        // confirmation is asked.
        if (!Session.HasStoredAccount && !Session.IsUnlocked)
        {
            return;
        }
        var confirmation = new ConfirmationRequest(
            Text("Settings_Forget"),
            Text("Settings_ForgetConfirm", Environment.ProductName),
            Text("Settings_Forget"),
            Text("Common_Cancel"),
            DangerousOperation: true);
        // A declined or cancelled confirmation leaves everything as it was.
        if (!await Environment.Confirmations.ConfirmAsync(confirmation, cancellationToken))
        {
            return;
        }
        var purged = await Session.ForgetAsync(cancellationToken);
        // Refresh does not cover these two, so they are reset here directly.
        ApiVersion = string.Empty;
        IsSimulation = false;
        Status = purged
            ? Text("Settings_Forgotten") + " " + Text("Legacy_Purged")
            : Text("Settings_Forgotten");
        Refresh();
        Forgotten?.Invoke(this, EventArgs.Empty);
    }

    private LockSetupViewModel NewLock()
    {
        var blob = Session.StoredBlob(out _);
        var current = blob is null ? null : LocalLock.ReadMode(blob);
        // With no stored blob, or no mode readable from it, the setup starts at password and PIN.
        return new LockSetupViewModel(Culture, current ?? LocalLockMode.PasswordAndPin);
    }

    /// <summary>
    /// Any mode other than the three named ones is shown with the password text.
    /// </summary>
    private string ModeText(LocalLockMode mode) => mode switch
    {
        LocalLockMode.None => Text("Lock_ModeNone"),
        LocalLockMode.PasswordAndPin => Text("Lock_ModePasswordPin"),
        LocalLockMode.Pin => Text("Lock_ModePin"),
        _ => Text("Lock_ModePassword")
    };

    private void Refresh()
    {
        // Only the properties listed here are re-announced; Language, Theme, LockNote and
        // SimulationText are not part of it.
        foreach (var property in new[]
        {
            nameof(HasAccount), nameof(Account), nameof(Scope), nameof(Role), nameof(Tenant), nameof(ApiHost),
            nameof(CertificateFingerprint), nameof(CurrentMode), nameof(IsCurrentModeWeak), nameof(CanChangeMode)
        }) OnPropertyChanged(property);
    }
}
