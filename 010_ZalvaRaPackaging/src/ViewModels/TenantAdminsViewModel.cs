/*
 * Page model that loads the list of tenant administrators from the session API and saves the
 * tenant assignments of one account. LoadAsync fetches the list, reports the answer to FeatureGate
 * and rebuilds Items. Each row's edit action copies that admin's account and its comma-joined
 * tenants into Account and TenantList. SaveAsync sends the trimmed account with the parsed
 * tenants, then reloads on success. IsAllowed is computed and raises no change notification
 * itself, so Refresh must be called when the gate state may have changed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Lists and assigns delegated tenant administrators.
/// </summary>
public sealed partial class TenantAdminsViewModel : PackagerPageViewModel
{
    private readonly ILogger _logger;

    public TenantAdminsViewModel(PackagerSession session)
        : base(session)
    {
        _logger = session.Environment.Loggers.CreateLogger<TenantAdminsViewModel>();
    }

    public override string Title => Text("Codes_TenantAdmins");

    public bool IsAllowed => FeatureGate.IsAllowed(Session, "global");

    public ObservableCollection<AdminItemViewModel> Items { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string Account { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string TenantList { get; set; } = string.Empty;

    /// <summary>
    /// Drops the rows and the error that belong to the previous tenant; nothing is reloaded here,
    /// so Items stays empty until LoadAsync runs again.
    /// </summary>
    public override void OnTenantChanged()
    {
        Items.Clear();
        Error = null;
    }

    public void Refresh()
    {
        OnPropertyChanged(nameof(IsAllowed));
        SaveCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        if (!IsAllowed)
        {
            return;
        }

        var answer = await Session.Api.ListTenantAdminsAsync(cancellationToken);
        Logged("list-tenant-admins", answer);
        FeatureGate.Observe(Session, "global", answer);

        if (!answer.IsSuccess)
        {
            // Passes LoadAsync itself to the error display, while SaveAsync passes null.
            ShowAdministrationError(answer, LoadAsync);
            return;
        }

        Items.Clear();

        foreach (var admin in answer.Value)
        {
            // A null tenant set becomes an empty string instead of failing. The display text uses
            // the localized separator, but the edit action below joins with a plain comma so that
            // Tenants() can split it back.
            var tenantsText = string.Join(Text("Common_ListSeparator"), admin.Tenants ?? []);
            Items.Add(new AdminItemViewModel(admin.Account, admin.Account, tenantsText, string.Empty, string.Empty, Text("Access_ActionsFor", admin.Account)).With(
                new ListAction(
                    Text("List_ActionEdit"),
                    new RelayCommand(() =>
                    {
                        Account = admin.Account;
                        TenantList = string.Join(",", admin.Tenants ?? []);
                    }),
                    false)));
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        var tenants = Tenants();
        var answer = await Session.Api.SetTenantAdminAsync(Account.Trim(), tenants, cancellationToken);

        Logged("set-tenant-admin", answer);
        FeatureGate.Observe(Session, "global", answer);

        if (!answer.IsSuccess)
        {
            ShowAdministrationError(answer, null);
            return;
        }

        Status = Text("Codes_TenantAdminSaved");
        // Reloading rebuilds Items so the list shows the assignment that was just saved.
        await LoadAsync(cancellationToken);
    }

    /// <summary>
    /// Example: Account " a " and TenantList "t1, ,t2" give a trimmed length of 1 and tenants
    /// ["t1","t2"], because the blank middle entry is trimmed and then removed. Saving is enabled
    /// only if both tenants pass EnrollmentConfiguration.IsTenantId. An empty or all-comma
    /// TenantList gives a zero-length array and disables saving.
    /// </summary>
    private bool CanSave()
    {
        var tenants = Tenants();

        return IsAllowed
               && Account.Trim().Length is > 0 and <= 256
               && tenants is { Length: > 0 }
               && tenants.All(EnrollmentConfiguration.IsTenantId);
    }

    private string[] Tenants() => TenantList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Each log entry carries the session's current tenant header value next to the answer's status
    /// fields.
    /// </summary>
    private void Logged<T>(string function, Api.ApiAnswer<T> answer)
        => PackagerLog.ApiCall(_logger, function, answer.Status, answer.HttpStatus, answer.Code, Session.Tenants.HeaderValue);
}
