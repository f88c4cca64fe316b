/*
 * Lists, issues and revokes two kinds of one-time codes: configurator codes, gated by the "codes"
 * feature, and app enrollment codes, gated by "global". It also hosts child view models for API
 * clients and tenant admins, which share one secret display. Each load, issue or revoke calls
 * Session.Api, logs the answer and passes it to FeatureGate.Observe, then either shows an error or
 * updates an observable list. A generation counter, bumped on tenant change, lets in-flight loads
 * drop results meant for the previous tenant.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Packaging.ViewModels;

public sealed partial class CodesViewModel : PackagerPageViewModel
{
    private readonly ILogger _logger;
    /// <summary>
    /// Incremented by OnTenantChanged; LoadAsync captures it and compares after each await, e.g. a
    /// load started at 3 that sees 4 stops without touching the lists or IsLoaded.
    /// </summary>
    private int _loadGeneration;

    public CodesViewModel(PackagerSession session) : base(session)
    {
        _logger = Environment.Loggers.CreateLogger<CodesViewModel>();
        // Secret is built first because ApiClients receives the same instance, so this page's
        // Clear calls also hide a secret shown through ApiClients.
        Secret = new OneTimeSecretViewModel(Environment);
        ApiClients = new ApiClientsViewModel(session, Secret);
        TenantAdmins = new TenantAdminsViewModel(session);
    }

    public override string Title => Text("Nav_Codes");
    public ObservableCollection<AdminItemViewModel> ConfiguratorCodes { get; } = [];
    public ObservableCollection<AdminItemViewModel> AppCodes { get; } = [];
    public ApiClientsViewModel ApiClients { get; }
    public TenantAdminsViewModel TenantAdmins { get; }
    public OneTimeSecretViewModel Secret { get; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(IssueCodeCommand))]
    public partial ConfiguratorCodeEditorViewModel? CodeEditor { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoadCommand), nameof(IssueCodeCommand), nameof(IssueAppCodeCommand))] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial bool IsLoaded { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(IssueAppCodeCommand))] public partial string AppApplication { get; set; } = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(IssueAppCodeCommand))] public partial string AppAccount { get; set; } = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(IssueAppCodeCommand))] public partial int AppExpiresHours { get; set; } = 24;
    /// <summary>
    /// These four gate properties are computed on each read, so the view only sees changes when
    /// Refresh raises PropertyChanged for them.
    /// </summary>
    public bool CanIssueCodes => FeatureGate.IsAllowed(Session, "codes");
    public string? CodesReason => FeatureGate.Reason(Session, "codes");
    public bool CanAdministerGlobally => FeatureGate.IsAllowed(Session, "global");
    public string? GlobalReason => FeatureGate.Reason(Session, "global");

    public override void OnEnter()
    {
        Refresh();
        // Refresh runs first so the gates are current before deciding; no load happens when
        // already loaded, when neither feature is allowed, or when CanLoad fails (busy or no
        // tenant).
        if (!IsLoaded && (CanIssueCodes || CanAdministerGlobally) && LoadCommand.CanExecute(null)) LoadCommand.Execute(null);
    }

    public override void OnLeave()
    {
        // Clearing on leave keeps a freshly issued code from still being visible when the page is
        // entered again.
        Secret.Clear();
        ApiClients.OnLeave();
    }

    public override void OnTenantChanged()
    {
        ConfiguratorCodes.Clear();
        AppCodes.Clear();
        CodeEditor = null;
        Secret.Clear();
        // Invalidates any load still awaiting an answer; with IsLoaded reset, the next OnEnter
        // loads again for the new tenant.
        _loadGeneration++;
        IsLoaded = false;
        Error = null;
        Status = string.Empty;
        ApiClients.OnTenantChanged();
        TenantAdmins.OnTenantChanged();
    }

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        // The sections run in order: a failed configurator-code list returns before app
        // enrollments are requested, and IsLoaded stays false so a later OnEnter retries; the
        // finally block re-raises the gates because Observe may have changed them.
        IsBusy = true; Error = null;
        var generation = _loadGeneration;
        try
        {
            if (CanIssueCodes)
            {
                var answer = await Session.Api.ListConfiguratorCodesAsync(cancellationToken);
                if (generation != _loadGeneration) return;
                Logged("list-configurator-codes", answer); FeatureGate.Observe(Session, "codes", answer);
                if (!answer.IsSuccess) { this.ShowApiError(answer, LoadAsync); return; }
                Replace(ConfiguratorCodes, answer.Value!.Select(CodeItem));
            }
            if (CanAdministerGlobally)
            {
                var answer = await Session.Api.ListAppEnrollmentsAsync(cancellationToken);
                if (generation != _loadGeneration) return;
                Logged("list-app-enrollments", answer); FeatureGate.Observe(Session, "global", answer);
                if (!answer.IsSuccess) { this.ShowAdministrationError(answer, LoadAsync); return; }
                Replace(AppCodes, answer.Value!.Select(AppItem));
                // Child lists load only after app enrollments succeed and only when global
                // administration is allowed.
                await ApiClients.LoadCommand.ExecuteAsync(null);
                await TenantAdmins.LoadCommand.ExecuteAsync(null);
            }
            // Checked again because the child loads above also await and a tenant change may have
            // happened meanwhile.
            if (generation != _loadGeneration) return;
            IsLoaded = true;
        }
        finally { IsBusy = false; Refresh(); }
    }

    private bool CanLoad() => !IsBusy && Session.HasTenant;

    [RelayCommand]
    private void NewCode()
    {
        if (!CanIssueCodes) return;
        // The editor receives the current tenant header, the API root, whether scope is global and
        // the allowed tenant ids, with null ids dropped by OfType<string>.
        var globalScope = Session.Capabilities.Scope == ConfiguratorScope.Global;
        CodeEditor = new ConfiguratorCodeEditorViewModel(
            Culture,
            Session.Tenants.HeaderValue ?? string.Empty,
            ApiAddressPin.ApiRootOf(Environment.Http.DefaultRoutesBase),
            globalScope,
            [.. Session.AllowedTenants.Select(tenant => tenant.Id).OfType<string>()]);
        // CanIssueCode reads the editor's IsValid, so each editor property change must make the
        // issue command re-query it.
        CodeEditor.PropertyChanged += (_, _) => IssueCodeCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanIssueCode))]
    private async Task IssueCodeAsync(CancellationToken cancellationToken)
    {
        // The secret is cleared before the call so a failure leaves no earlier code on screen.
        IsBusy = true; Error = null; Secret.Clear();
        try
        {
            // CodeEditor is non-null here because CanIssueCode requires it.
            var answer = await Session.Api.IssueConfiguratorCodeAsync(CodeEditor!.ToRequest(), cancellationToken);
            Logged("issue-configurator-code", answer); FeatureGate.Observe(Session, "codes", answer);
            if (!answer.IsSuccess) { this.ShowApiError(answer); return; }
            Secret.Show(answer.Value!.Code, Text("Codes_CodeLabel"), "configurator-code");
            // The returned activation record is put at the top instead of reloading the list;
            // clearing the editor closes the form and disables the issue command.
            ConfiguratorCodes.Insert(0, CodeItem(answer.Value.Activation));
            CodeEditor = null;
            Status = Text("Codes_Issued");
        }
        finally { IsBusy = false; }
    }

    private bool CanIssueCode() => !IsBusy && CodeEditor is { IsValid: true } && CanIssueCodes;

    [RelayCommand(CanExecute = nameof(CanIssueAppCode))]
    private async Task IssueAppCodeAsync(CancellationToken cancellationToken)
    {
        IsBusy = true; Error = null; Secret.Clear();
        try
        {
            var request = new AppEnrollmentRequest
            {
                Application = AppApplication.Trim(),
                Account = AppAccount.Trim(),
                ApiUrl = ApiAddressPin.ApiRootOf(Environment.Http.DefaultRoutesBase),
                ExpiresHours = AppExpiresHours
            };
            var answer = await Session.Api.IssueAppEnrollmentAsync(request, cancellationToken);
            Logged("issue-app-enrollment", answer); FeatureGate.Observe(Session, "global", answer);
            if (!answer.IsSuccess) { this.ShowAdministrationError(answer); return; }
            Secret.Show(answer.Value!.Code, Text("Codes_CodeLabel"), "app-code");
            // The answer may carry no enrollment record; then only the secret is shown and the
            // list stays as it was.
            if (answer.Value.Enrollment is { } enrollment) AppCodes.Insert(0, AppItem(enrollment));
            Status = Text("Codes_Issued");
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Lengths are checked after trimming, so "   " fails and surrounding spaces don't count toward
    /// the 128 limit; hours must be 1 to 72, which the default 24 meets.
    /// </summary>
    private bool CanIssueAppCode() => !IsBusy && CanAdministerGlobally && AppApplication.Trim() is { Length: > 0 and <= 128 }
        && AppAccount.Trim() is { Length: > 0 and <= 128 } && AppExpiresHours is >= 1 and <= 72;

    private AdminItemViewModel CodeItem(ConfiguratorCodeRecord code)
    {
        var item = new AdminItemViewModel(code.Id.ToString(), code.Account ?? string.Empty,
            Join(code.Application, code.Tenant, code.MaskedEmail), StateText(code.State),
            DateText(code.ExpiresAt), Text("Access_ActionsFor", code.Account ?? string.Empty));
        // Records in the "revoque", "utilise" or "expire" states get no revoke action; any other
        // state, null included, gets one bound to this record with CancellationToken.None.
        return code.State is "revoque" or "utilise" or "expire" ? item
            : item.With(new ListAction(Text("Codes_Revoke"), new AsyncRelayCommand(() => RevokeCodeAsync(code, CancellationToken.None)), true));
    }

    private AdminItemViewModel AppItem(AppEnrollmentRecord code)
    {
        var item = new AdminItemViewModel(code.Id.ToString(), code.Application ?? string.Empty,
            code.Account ?? string.Empty, StateText(code.State), DateText(code.ExpiresAt),
            Text("Access_ActionsFor", code.Application ?? string.Empty));
        return code.State is "revoque" or "utilise" or "expire" ? item
            : item.With(new ListAction(Text("Codes_Revoke"), new AsyncRelayCommand(() => RevokeAppCodeAsync(code, CancellationToken.None)), true));
    }

    private async Task RevokeCodeAsync(ConfiguratorCodeRecord code, CancellationToken cancellationToken)
    {
        // The gate is checked again at click time because the action was built when the list
        // loaded; declining the confirmation returns without any API call.
        if (!CanIssueCodes || !await ConfirmRevokeAsync(code.Account, cancellationToken)) return;
        var answer = await Session.Api.RevokeConfiguratorCodeAsync(code.Id, cancellationToken);
        Logged("revoke-configurator-code", answer); FeatureGate.Observe(Session, "codes", answer);
        if (!answer.IsSuccess) { this.ShowApiError(answer); return; }
        // The row with the same id is replaced by the record the server returned, so its state
        // text updates and a terminal state drops the revoke action.
        ReplaceItem(ConfiguratorCodes, code.Id.ToString(), CodeItem(answer.Value!));
        Status = Text("Codes_Revoked");
    }

    private async Task RevokeAppCodeAsync(AppEnrollmentRecord code, CancellationToken cancellationToken)
    {
        if (!CanAdministerGlobally || !await ConfirmRevokeAsync(code.Application, cancellationToken)) return;
        var answer = await Session.Api.RevokeAppEnrollmentAsync(code.Id, cancellationToken);
        Logged("revoke-app-enrollment", answer); FeatureGate.Observe(Session, "global", answer);
        if (!answer.IsSuccess) { this.ShowAdministrationError(answer); return; }
        ReplaceItem(AppCodes, code.Id.ToString(), AppItem(answer.Value!));
        Status = Text("Codes_Revoked");
    }

    private async Task<bool> ConfirmRevokeAsync(string? name, CancellationToken cancellationToken)
    {
        // Title and confirm button both use the Codes_Revoke text; a null name gives an empty name
        // in the message.
        var request = new ConfirmationRequest(Text("Codes_Revoke"),
            Text("Codes_RevokeConfirm", name ?? string.Empty), Text("Codes_Revoke"),
            Text("Common_Cancel"), true);
        return await Environment.Confirmations.ConfirmAsync(request, cancellationToken);
    }

    /// <summary>
    /// Looks up the resource Codes_State_&lt;state&gt; in Culture, or the current UI culture when
    /// Culture is null; without such a resource the raw state is shown, and a null state shows
    /// Common_NoValue.
    /// </summary>
    private string StateText(string? state) =>
        state is null || PackagerStrings.ResourceManager.GetString($"Codes_State_{state}", Culture ?? CultureInfo.CurrentUICulture) is null
            ? state ?? Text("Common_NoValue") : Text($"Codes_State_{state}");
    /// <summary>
    /// Converted to local time and formatted with the short general pattern "g"; a missing date
    /// shows Common_NoValue.
    /// </summary>
    private string DateText(DateTimeOffset? date) => date is { } value
        ? value.ToLocalTime().ToString("g", Culture ?? CultureInfo.CurrentCulture) : Text("Common_NoValue");
    /// <summary>
    /// Null, empty and whitespace parts are skipped, so Join("app", null, "t1") yields two items
    /// separated by Common_ListSeparator.
    /// </summary>
    private string Join(params string?[] parts) => string.Join(Text("Common_ListSeparator"),
        parts.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// Records the call name, the answer's status fields and the current tenant header.
    /// </summary>
    private void Logged<T>(string function, ApiAnswer<T> answer) =>
        PackagerLog.ApiCall(_logger, function, answer.Status, answer.HttpStatus, answer.Code, Session.Tenants.HeaderValue);

    /// <summary>
    /// Clears and adds one item at a time, so the view receives a reset followed by one add
    /// notification per item.
    /// </summary>
    private static void Replace(ObservableCollection<AdminItemViewModel> target, IEnumerable<AdminItemViewModel> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    private static void ReplaceItem(ObservableCollection<AdminItemViewModel> target, string id, AdminItemViewModel item)
    {
        // A List copy gives FindIndex; when no row has the id, nothing is replaced.
        var index = target.ToList().FindIndex(existing => existing.Id == id);
        if (index >= 0) target[index] = item;
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(CanIssueCodes));
        OnPropertyChanged(nameof(CodesReason));
        OnPropertyChanged(nameof(CanAdministerGlobally));
        OnPropertyChanged(nameof(GlobalReason));
        // IssueAppCodeCommand reads CanAdministerGlobally, which raises no change of its own, so
        // it must be re-queried here; the children then refresh their own gate state.
        IssueAppCodeCommand.NotifyCanExecuteChanged();
        ApiClients.Refresh();
        TenantAdmins.Refresh();
    }
}
