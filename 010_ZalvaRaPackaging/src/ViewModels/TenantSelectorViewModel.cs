/*
 * View model for picking the session's active tenant from its allowed tenants. Prepare builds
 * Options and applies a choice automatically only when the configuration fixes a tenant scope or
 * exactly one tenant is allowed; otherwise it sets a message asking for a choice. ChooseAsync
 * applies the Selected option, but asks for confirmation first when a tenant is already active.
 * Within this class, Apply is the only place that writes to session.Tenants. The Tenants.Changed
 * handler re-raises the derived properties and the command state.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Presentation.Services;
using Tenant = ZalvaRa.Packaging.Api.TenantRecord;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Explicit selection of the active tenant among the allowed tenants.
/// </summary>
public sealed partial class TenantSelectorViewModel : ObservableObject
{
    private readonly PackagerSession _session;
    private readonly ILogger _logger;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChooseCommand))]
    public partial TenantOption Selected { get; set; }

    [ObservableProperty]
    public partial string Message { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelect))]
    public partial IReadOnlyList<TenantOption> Options { get; set; } = [];

    public TenantSelectorViewModel(PackagerSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        _session = session;
        _logger = session.Environment.Loggers.CreateLogger<TenantSelectorViewModel>();
        // Because of this subscription, a tenant change made outside this view model still updates
        // ActiveText, HasTenant, CanSelect and ChooseCommand.
        _session.Tenants.Changed += (_, _) => Refresh();
    }

    /// <summary>
    /// The selector is offered only when the capability exists and there is a real choice; with a
    /// single option, Prepare has already applied it.
    /// </summary>
    public bool CanSelect => _session.Capabilities.HasTenantSelector && Options.Count > 1;

    public string ActiveText
    {
        get
        {
            var active = _session.Tenants.Active;
            return active is null ? string.Empty : Text("Tenant_Active", LabelOf(active));
        }
    }

    public bool HasTenant => _session.Tenants.HasTenant;

    public void Prepare()
    {
        // Options is rebuilt from AllowedTenants on every call, and assigning it also raises
        // CanSelect.
        Options = [.. _session.AllowedTenants.Select(t => new TenantOption(t, LabelOf(t)))];
        Message = string.Empty;

        var configuration = _session.Configuration;

        if (configuration is null)
        {
            return;
        }

        // A tenant-scoped configuration pins the tenant by an ordinal Id match. If that tenant is
        // not among the allowed ones, nothing is applied and the not-allowed message remains.
        if (configuration.Scope == ConfiguratorScope.Tenant)
        {
            var option = Options.FirstOrDefault(option => string.Equals(option.Tenant.Id, configuration.Tenant, StringComparison.Ordinal));

            if (option is null)
            {
                Message = Text("Tenant_NotAllowed");
                Refresh();
                return;
            }

            Apply(option);
        }
        else if (Options.Count == 1)
        {
            Apply(Options[0]);
        }
        else
        {
            // Never auto-select among multiple or zero tenants.
            Message = Options.Count == 0 ? Text("Tenant_None") : Text("Tenant_Choose");
        }

        // Refresh is called explicitly because Apply does not raise ActiveText, HasTenant or
        // CanSelect itself.
        Refresh();
    }

    [RelayCommand(CanExecute = nameof(CanChoose))]
    private async Task ChooseAsync(CancellationToken cancellationToken)
    {
        // Selected is captured before the confirmation is awaited, so a selection change during
        // the dialog does not change which tenant gets applied.
        var option = Selected;

        // Replacing an active selection is consequential enough to require an explicit confirmation.
        if (_session.Tenants.HasTenant)
        {
            var request = new ConfirmationRequest(
                Text("Tenant_ChangeTitle"),
                Text("Tenant_ChangeConfirm"),
                Text("Tenant_Change"),
                Text("Common_Cancel"),
                false);

            if (!await _session.Environment.Confirmations.ConfirmAsync(request, cancellationToken))
            {
                return;
            }
        }

        Apply(option);
    }

    /// <summary>
    /// Example: with active tenant Id "a", selecting the option for "a" disables the command and
    /// selecting "b" enables it. With no active tenant, any non-null selection is enabled.
    /// </summary>
    private bool CanChoose() => Selected is not null && !string.Equals(Selected.Tenant.Id, _session.Tenants.Active?.Id, StringComparison.Ordinal);

    private void Apply(TenantOption option)
    {
        _session.Tenants.Choose(option.Tenant);
        Selected = option;
        Message = string.Empty;
        PackagerLog.TenantChosen(_logger, option.Tenant.Id);
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(ActiveText));
        OnPropertyChanged(nameof(HasTenant));
        OnPropertyChanged(nameof(CanSelect));
        ChooseCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Falls back to the Id when Name is null, empty or whitespace; the Id is passed as a second
    /// argument in both cases.
    /// </summary>
    private string LabelOf(Tenant tenant) => Text("Tenant_Label", string.IsNullOrWhiteSpace(tenant.Name) ? tenant.Id : tenant.Name, tenant.Id);

    private string Text(string key, params object[] arguments) => PackagerText.Format(key, _session.Environment.Culture, arguments);
}

/// <summary>
/// ToString returns Label, so controls that show items by their string form display the formatted
/// label.
/// </summary>
public sealed record TenantOption(Tenant Tenant, string Label)
{
    public override string ToString() => Label;
}
