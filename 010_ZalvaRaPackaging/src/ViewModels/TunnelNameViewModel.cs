/*
 * Loads the selected tenant's tunnel display name, lets the user edit it, and writes either a new
 * name or null (reset) back through the session API. Current holds the last server answer and Name
 * holds the edited text. Problem, IsValid and IsUnchanged are recomputed from both, and the
 * attribute-generated notifications keep each command's CanExecute in step with them. LoadAsync
 * and SendAsync share one pattern: set IsBusy, log the call, pass the answer to FeatureGate, then
 * either show the error or hand the value to Apply, and finally clear IsBusy and call RefreshGate.
 * A generation counter, bumped on tenant change, lets a late load answer be dropped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Shows and edits the organization's tunnel display name, or resets it to the default.
/// </summary>
public sealed partial class TunnelNameViewModel : PackagerPageViewModel
{
    private readonly ILogger _logger;
    /// <summary>
    /// OnTenantChanged increments this. LoadAsync captures it before awaiting and compares it
    /// afterwards, so an answer requested under an earlier tenant is ignored.
    /// </summary>
    private int _tenantGeneration;

    /// <summary>
    /// Every display and validation property listed here reads Current, so each must be re-raised
    /// when Current changes, or bindings would keep stale values.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLoaded), nameof(IsDefault), nameof(CurrentText), nameof(DefaultText), nameof(Problem), nameof(IsValid), nameof(IsUnchanged))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(ResetCommand))]
    private TenantTunnelName? _current;

    /// <summary>
    /// Only the validation properties depend on the entry; CurrentText and DefaultText depend on
    /// Current alone.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem), nameof(IsValid), nameof(IsUnchanged))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _name = string.Empty;

    /// <summary>
    /// CanLoad and CanWrite both require IsBusy to be false, so every command is re-evaluated
    /// whenever it flips.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadCommand), nameof(SaveCommand), nameof(ResetCommand))]
    private bool _isBusy;

    public TunnelNameViewModel(PackagerSession session) : base(session)
        => _logger = Environment.Loggers.CreateLogger<TunnelNameViewModel>();

    public override string Title => Text("Nav_TunnelName");
    public override bool IsAvailable => Session.Capabilities.CanReadTenant;
    public bool IsLoaded => Current is not null;
    public bool IsDefault => Current?.IsDefault == true;

    /// <summary>The organization's name now, or empty where there is none.</summary>
    public string CurrentText => Current?.TunnelDisplayName is { } current
        ? Text("TunnelName_Current", current)
        : string.Empty;

    /// <summary>The default name when it is the one in effect, otherwise empty.</summary>
    public string DefaultText => IsDefault
        ? Text("TunnelName_DefaultInUse", Current!.TunnelDisplayName)
        : string.Empty;

    public bool CanEdit => FeatureGate.IsAllowed(Session, "tunnel-name");
    public bool IsReadOnly => !CanEdit;
    public string EditReason => FeatureGate.Reason(Session, "tunnel-name");

    /// <summary>
    /// The problem with what has been written, or empty when it is acceptable. Empty is acceptable
    /// — it selects the default — so the absence of a problem is not the same as an entered name.
    /// </summary>
    public string Problem
    {
        get
        {
            // Every check runs on the normalized text, the same form that IsUnchanged compares and
            // SaveAsync sends.
            string name = TunnelDisplayName.Normalize(Name);
            if (name.Length == 0)
                return IsDefault || !IsLoaded ? string.Empty : Text("TunnelName_Empty");
            // The length is counted in runes, so a character stored as a UTF-16 surrogate pair
            // counts once against MaxLength.
            if (name.EnumerateRunes().Count() > TunnelDisplayName.MaxLength)
                return Text("TunnelName_TooLong", TunnelDisplayName.MaxLength);
            if (!ConfiguratorApiClient.IsTunnelDisplayName(name))
                return Text("TunnelName_Invalid");
            return string.Empty;
        }
    }

    public bool IsValid => Problem.Length == 0;

    /// <summary>True when the entry equals what is already in effect, which makes saving pointless.</summary>
    public bool IsUnchanged
    {
        get
        {
            // With nothing loaded, this reports unchanged, which keeps CanSave false.
            if (Current is null)
                return true;

            string name = TunnelDisplayName.Normalize(Name);
            // Apply leaves Name empty while the default is in effect, so only an empty entry
            // matches it. For example, if the default is in effect and the entry is "Ops", the
            // result is false and saving is allowed.
            return IsDefault ? name.Length == 0 : string.Equals(name, Current.TunnelDisplayName, StringComparison.Ordinal);
        }
    }

    public override void OnEnter()
    {
        RefreshGate();
        // The load runs automatically only on the first visit while idle; once Current is set,
        // re-entering the page does not reload it.
        if (!IsLoaded && !IsBusy && FeatureGate.IsAllowed(Session, "read-tenant") && LoadCommand.CanExecute(null))
            LoadCommand.Execute(null);
    }

    /// <inheritdoc />
    public override void OnTenantChanged()
    {
        _tenantGeneration++;
        // Setting Current to null raises the derived properties and command states, so the page
        // shows nothing loaded until the next load.
        Current = null;
        Name = string.Empty;
        Error = null;
        Status = string.Empty;
        RefreshGate();
    }

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        Error = null;
        int generation = _tenantGeneration;

        try
        {
            ApiAnswer<TenantTunnelName> answer = await Session.Api.GetTenantAsync(cancellationToken);
            // Logging happens before the staleness check, so discarded answers are still recorded.
            Logged("get-tenant", answer);
            // An answer for a tenant that is no longer selected is discarded.
            if (generation != _tenantGeneration)
                return;
            FeatureGate.Observe(Session, "read-tenant", answer);

            if (!answer.IsSuccess)
            {
                // LoadAsync itself is handed to ShowApiError, whereas SendAsync passes null.
                ShowApiError(answer, LoadAsync);
                return;
            }

            Apply(answer.Value!);
        }
        finally
        {
            IsBusy = false;
            RefreshGate();
        }
    }

    private bool CanLoad() => !IsBusy && Session.HasTenant && FeatureGate.IsAllowed(Session, "read-tenant");

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsync(CancellationToken cancellationToken) => SendAsync(TunnelDisplayName.Normalize(Name), "TunnelName_Saved", cancellationToken);

    /// <summary>
    /// IsValid also accepts empty text, so a non-empty normalized name is required separately;
    /// clearing the name is done through Reset.
    /// </summary>
    private bool CanSave() => CanWrite() && TunnelDisplayName.Normalize(Name).Length > 0 && IsValid && !IsUnchanged;

    /// <summary>Asks for confirmation before returning to the default name.</summary>
    [RelayCommand(CanExecute = nameof(CanReset))]
    private async Task ResetAsync(CancellationToken cancellationToken)
    {
        ConfirmationRequest request = new(Text("TunnelName_Reset"), Text("TunnelName_ResetConfirm"), Text("TunnelName_Reset"), Text("Common_Cancel"), false);
        // If the user declines, nothing is sent.
        if (!await Environment.Confirmations.ConfirmAsync(request, cancellationToken))
            return;

        // A null name asks the API to return to the default.
        await SendAsync(null, "TunnelName_ResetDone", cancellationToken);
    }

    /// <summary>
    /// Reset is offered only while a custom name is in effect.
    /// </summary>
    private bool CanReset() => CanWrite() && !IsDefault;

    private bool CanWrite() => !IsBusy && IsLoaded && Session.HasTenant && FeatureGate.IsAllowed(Session, "tunnel-name");

    private async Task SendAsync(string? name, string doneKey, CancellationToken cancellationToken)
    {
        IsBusy = true;
        Error = null;
        Status = string.Empty;

        try
        {
            ApiAnswer<TenantTunnelName> answer = await Session.Api.SetTunnelDisplayNameAsync(name, cancellationToken);
            Logged("set-tunnel-name", answer);
            FeatureGate.Observe(Session, "tunnel-name", answer);

            if (!answer.IsSuccess)
            {
                ShowApiError(answer, null);
                return;
            }

            Apply(answer.Value!);
            Status = Text(doneKey);
        }
        finally
        {
            IsBusy = false;
            RefreshGate();
        }
    }

    private void Apply(TenantTunnelName tunnelName)
    {
        Current = tunnelName;
        // The default name is left out of the box, since IsUnchanged and Problem read empty text
        // as keeping the default.
        Name = tunnelName.IsDefault == true ? string.Empty : tunnelName.TunnelDisplayName ?? string.Empty;
    }

    /// <summary>
    /// CanEdit, IsReadOnly and EditReason come from FeatureGate rather than observable fields. They
    /// are therefore raised by hand after each API call, on page entry and on tenant change.
    /// </summary>
    private void RefreshGate()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(EditReason));
        LoadCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        ResetCommand.NotifyCanExecuteChanged();
    }

    private void Logged<T>(string function, ApiAnswer<T> answer)
        => PackagerLog.ApiCall(_logger, function, answer.Status, answer.HttpStatus, answer.Code, Session.Tenants.HeaderValue, null);
}
