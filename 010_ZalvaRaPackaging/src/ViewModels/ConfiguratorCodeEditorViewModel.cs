using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Resources;
namespace ZalvaRa.Packaging.ViewModels;

/// <summary>Edition from the opener's tenant scope of a code-editable package.</summary>
public sealed partial class ConfiguratorCodeEditorViewModel(
    CultureInfo culture, string tenant, string? apiUrl, bool global,
    IReadOnlyList<string> tenants) : ObservableObject
{
    /// <summary>
    /// Culture is captured once; texts already produced are not refreshed if the UI culture changes
    /// later.
    /// </summary>
    private readonly CultureInfo _culture = culture;
    /// <summary>
    /// Selects both the role list and whether an unknown tenant reads as invalid or as outside the
    /// opener's scope.
    /// </summary>
    private readonly bool _global = global;

    /// <summary>Opener tenants offered for this form: Entra identifiers only, without duplicates.</summary>
    public IReadOnlyList<string> Tenants { get; } =
        [.. (tenants ?? throw new ArgumentNullException(nameof(tenants)))
            .Where(EnrollmentConfiguration.IsTenantId).Distinct(StringComparer.Ordinal)];
    /// <summary>
    /// Application and Account are checked trimmed, 1 to 128 characters, and ToRequest sends them
    /// trimmed, so surrounding spaces neither fail nor reach the API.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _application = string.Empty;
    /// <summary>
    /// Problem reports the first failing rule in a fixed order, so a missing account hides a bad
    /// e-mail until it is filled.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _account = string.Empty;
    /// <summary>
    /// Validated by IsUpn but only trimmed on send; this is the one value ToString keeps out of
    /// diagnostics.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _email = string.Empty;

    /// <summary>Proposed by default; the API decides on its own and wins.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _tenant = tenants.Contains(tenant, StringComparer.Ordinal)
        && EnrollmentConfiguration.IsTenantId(tenant) ? tenant : string.Empty;

    /// <summary>Role created by the code; operator by default.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _role = "VpnOperator";

    /// <summary>Entra identity source: the default of a code.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private bool _subjectAd = true;

    /// <summary>Option torrotia: local customers, disabled by default.</summary>
    [ObservableProperty]
    private bool _subjectTorrotia;

    /// <summary>Hours until the code expires, between 1 and 72.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private int _expiresHours = 24;

    /// <summary>Grace hours of the activation window, between 0 and 168.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private int _graceHours = 24;

    /// <summary>Rebind to the latest certificate: on by default, it is the purpose of the procedure.</summary>
    [ObservableProperty] private bool _rebind = true;

    /// <summary>API base URL inherited from the initiating code.</summary>
    public string ApiUrl { get; } = apiUrl ?? string.Empty;

    /// <summary>
    /// Only a global opener may hand out the admin roles; Problem rejects any Role outside this
    /// list, so a non-global opener cannot request VpnTenantAdmin or VpnAdmin.
    /// </summary>
    public IReadOnlyList<string> Roles { get; } = global
        ? ["VpnOperator", "VpnReader", "VpnTenantAdmin", "VpnAdmin"]
        : ["VpnOperator", "VpnReader"];

    /// <summary>Set only when the opener is limited to its own tenant scope.</summary>
    public string RolesHint => _global ? string.Empty : Text(nameof(PackagerText.Codes_RolesLimited));

    // ── Form validation ───────────────────────────────────────────────

    public string Problem =>
        (Application.Trim().Length is 0 or > 128 || Account.Trim().Length is 0 or > 128)
            ? Text(nameof(PackagerText.Codes_AccountMissing))
        : !NewAccessViewModel.IsUpn(Email) ? Text(nameof(PackagerText.Codes_EmailInvalid))
        : !Tenants.Contains(Tenant, StringComparer.Ordinal) ? Text(_global
            ? nameof(PackagerText.Codes_TenantInvalid) : nameof(PackagerText.Codes_TenantNotYours))
        : ApiUrl.Length == 0 ? Text("ApiError_url_invalide")
        : !Roles.Contains(Role, StringComparer.Ordinal) ? Text("ApiError_role_invalide")
        : ExpiresHours is < 1 or > 72 || GraceHours is < 0 or > 168 ? Text(nameof(PackagerText.Codes_HoursInvalid))
        : !SubjectAd && !SubjectTorrotia ? Text(nameof(PackagerText.Codes_SubjectMissing))
        : string.Empty;

    /// <summary>
    /// Any non-empty Problem blocks the form, so every rule checked in Problem also gates
    /// submission; an empty string is the only valid state.
    /// </summary>
    public bool IsValid => Problem.Length == 0;

    /// <summary>Payload of the code-authorized rebind request.</summary>
    public ConfiguratorCodeRequest ToRequest() => new()
    {
        Application = Application.Trim(),
        Account = Account.Trim(),
        Email = Email.Trim(),
        Tenant = Tenant,
        ApiUrl = ApiUrl,
        Role = Role,
        Subjects = [.. new[] { SubjectAd ? "ad" : null, SubjectTorrotia ? "torrotia" : null }.OfType<string>()],
        ExpiresHours = ExpiresHours,
        GraceHours = GraceHours,
        Rebind = Rebind,
    };

    /// <summary>Redacts the recipient address from diagnostics.</summary>
    public override string ToString() => "ConfiguratorCodeEditor { Email = **** }";

    /// <summary>
    /// SubjectTorrotia carries no NotifyPropertyChangedFor, so this hook is what refreshes Problem
    /// when only the torrotia box changes.
    /// </summary>
    partial void OnSubjectTorrotiaChanged(bool value) => OnPropertyChanged(nameof(Problem));

    /// <summary>
    /// Looks a key up in the captured culture; two keys here are literal strings rather than
    /// nameof, so renaming them in PackagerText goes unchecked.
    /// </summary>
    private string Text(string key) => PackagerText.Format(key, _culture);
}
