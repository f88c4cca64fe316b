using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Presentation.ViewModels;
/// <summary>The tunnel window — status visual, duration and traffic.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Retry cadence while the service is unavailable.</summary>
    public static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    /// <summary>How long the client stays quiet about an offer it has already shown — plenty to reply from the device.</summary>
    public static readonly TimeSpan ProfilePromptQuietPeriod = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan _clockPeriod = TimeSpan.FromSeconds(1);

    private readonly IServiceClient _service;
    private readonly IUiDispatcher _dispatcher;
    private readonly IClipboardService _clipboard;
    private readonly TimeProvider _time;
    private readonly ITimer _clock;
    private ITimer? _reconnectTimer;
    private DateTimeOffset? _connectedSince;
    private DateTimeOffset? _lastHandshake;
    private long _promptedNotice;
    private DateTimeOffset? _lastPromptAt;
    private bool _disposed;
    private string? _profileLabel;
    private IReadOnlyList<TunnelLabel>? _tunnelLabels;
    private string? _activeDisplayName;
    private IReadOnlyList<TunnelSummary> _summaries = Array.Empty<TunnelSummary>();
    private IReadOnlyDictionary<string, string> _labels = new Dictionary<string, string>();

    public MainViewModel(IServiceClient service, IUiDispatcher dispatcher, IClipboardService clipboard, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(time);
        _service = service;
        _dispatcher = dispatcher;
        _clipboard = clipboard;
        _time = time;
        DurationText = string.Empty;
        LastHandshakeText = string.Empty;
        ReceivedText = DisplayFormatter.FormatBytes(0);
        SentText = DisplayFormatter.FormatBytes(0);
        VisualState = ConnectionVisualState.Disconnected;
        Update = new UpdateBannerViewModel(service, time);
        _service.StateChanged += OnServiceStateChanged;
        _service.ConnectionLost += OnServiceConnectionLost;
        // The timer callback runs off the UI thread, so the refresh is posted to the dispatcher
        // once per second.
        _clock = _time.CreateTimer(_ => _dispatcher.Post(RefreshClock), null, _clockPeriod, _clockPeriod);
    }

    /// <summary>Raised after the tunnel list changed.</summary>
    public event EventHandler? TunnelsChanged;

    /// <summary>
    /// Asks the application shell to show the version-change confirmation prompt for
    /// a service offer (the design's wording, revert option and service-managed
    /// carve-out are the dialog's own). Answered later via <see cref="IServiceClient.ApplyProfileUpdateAsync"/>;
    /// the buttons stay local
    /// when the service refuses one, so dismissing never mutates anything.
    /// </summary>
    public event EventHandler<ProfileUpdateOffer>? ProfileUpdatePromptRequested;

    /// <summary>An accepted profile update was applied — the shell closes the prompt.</summary>
    public event EventHandler<ProfileResult>? ProfileUpdateApplied;

    /// <summary>The service state was applied (event or synchronous result).</summary>
    public event EventHandler<ServiceState>? StateApplied;

    /// <summary>Raised by each one-second clock refresh: the shell re-evaluates purely time-derived UI state — the startup error time-out.</summary>
    public event EventHandler? ClockTicked;

    /// <summary>
    /// The error panel's external actions — the shell assigns it once; tests may
    /// assign their own.
    /// </summary>
    public IErrorActionHandler? ErrorActions { get; set; }

    /// <summary>The update banner sub-view model.</summary>
    public UpdateBannerViewModel Update { get; }

    /// <summary>Whether the service is reachable.</summary>
    public bool IsServiceAvailable => VisualState != ConnectionVisualState.ServiceUnavailable;

    /// <summary>Whether a connection is active or being established.</summary>
    public bool IsConnectionActive => VisualState is ConnectionVisualState.Connected or ConnectionVisualState.Connecting;

    /// <summary>Whether the traffic statistics are shown (connected only).</summary>
    public bool ShowStatistics => VisualState == ConnectionVisualState.Connected;

    /// <summary>Whether any tunnel is configured.</summary>
    public bool HasTunnels => TunnelNames.Count > 0;

    /// <summary>Whether the device profile permits manual tunnels.</summary>
    [ObservableProperty] private bool _manualTunnelsAllowed;

    /// <summary>Whether the service protected administrative actions are listed.</summary>
    [ObservableProperty] private bool _canManageTunnels;

    /// <summary>Whether any tunnel lifecycle action may run now: policy, admin protection and busy state.</summary>
    private bool CanToggleConnection()
        => !IsBusy && IsServiceAvailable
        && (IsConnectionActive ? CanDisconnect : CanConnect)
        && VisualState != ConnectionVisualState.Disconnecting
        && (IsConnectionActive || !string.IsNullOrEmpty(SelectedTunnel));

    /// <summary>Connects or disconnects the selected tunnel (toolbar or tray).</summary>
    [RelayCommand(CanExecute = nameof(CanToggleConnection))]
    private Task ToggleConnectionAsync(CancellationToken cancellationToken)
        => IsConnectionActive ? DisconnectAsync(cancellationToken) : ConnectCoreAsync(SelectedTunnel!, cancellationToken);

    /// <summary>The sidebar status text.</summary>
    public string StatusText => VisualState switch
    {
        ConnectionVisualState.Connected => Strings.Status_Connected,
        ConnectionVisualState.Connecting => Strings.Status_Connecting,
        ConnectionVisualState.Disconnecting => Strings.Status_Disconnecting,
        ConnectionVisualState.Error => Strings.Status_Error,
        ConnectionVisualState.ServiceUnavailable => Strings.Status_ServiceUnavailable,
        _ => Strings.Status_Disconnected,
    };

    /// <summary>The semantic value the Sidebar's button colour reads — never <see cref="StatusText"/>, one state per colour.</summary>
    public string StatusToken => TokenOf(VisualState);

    /// <summary>The active tunnel line (raw terms only inside its formatter).</summary>
    public string ActiveTunnelText => ActiveTunnel is null ? string.Empty : LocalizedFormat.Format(Strings.Main_ActiveTunnel, ActiveTunnelDisplayName);

    /// <summary>The name the tunnel is shown under — its own label, the profile's where it has none; the raw id stays the action key.</summary>
    public string? ActiveTunnelDisplayName
        => ActiveTunnel is null ? null : ShownNameOf(ActiveTunnel, _activeDisplayName ?? DisplayNameOf(ActiveTunnel));

    /// <summary>The profile's own name — null when the install holds none (the end-user default applies).</summary>
    public string? ProfileLabel => _profileLabel;

    /// <summary>The primary action button text — Connect/Disconnect as labels, mirroring <see cref="PrimaryActionHelp"/>.</summary>
    public string PrimaryActionText => IsConnectionActive || VisualState == ConnectionVisualState.Disconnecting ? Strings.Main_Disconnect : Strings.Main_Connect;

    /// <summary>The primary action's own description — Connect/Disconnect <em>this</em> tunnel, never bare Disconnect.</summary>
    public string PrimaryActionHelp => IsConnectionActive ? Strings.Main_DisconnectHelp : Strings.Main_ConnectHelp;

    /// <summary>Whether the only connect/disconnect action is policy-refused — the Stop screen and Connect's disabled hint both say it.</summary>
    public string? ConnectionLockedReason
        => IsServiceAvailable && !(IsConnectionActive ? CanDisconnect : CanConnect)
            ? Strings.Common_ManagedByOrganization : null;

    /// <summary>The display name a tunnel is shown under.</summary>
    public string DisplayNameOf(string id)
        => TunnelChoices.FirstOrDefault(choice => string.Equals(choice.Id, id, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? id;

    /// <summary>The name a tunnel is shown under — its own label, the profile's where it has none.</summary>
    public string ShownNameOf(string id, string? storedName) => ManagedTunnelLabel.ShownName(id, storedName, _labels);

    /// <summary>Whether a policy forbids administering a tunnel — the ↵ actions then stay put.</summary>
    public bool IsLocked(string id)
        => TunnelChoices.FirstOrDefault(choice => string.Equals(choice.Id, id, StringComparison.OrdinalIgnoreCase))?.IsLocked == true;

    /// <summary>Names the refusing policy when a tunnel operation is policy-restricted outside profile writes.</summary>
    public string RefusalReasonOf(string operation)
        => ManualTunnelsAllowed && !OperationsManagedByPolicy.Contains(operation, StringComparer.Ordinal)
            ? Strings.Tunnels_AdministratorsOnly : Strings.Common_ManagedByOrganization;

    /// <summary>The list of configured tunnel names.</summary>
    public ObservableCollection<string> TunnelNames { get; } = [];

    /// <summary>The configured tunnel choices with display names.</summary>
    public ObservableCollection<TunnelChoice> TunnelChoices { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusToken), nameof(PrimaryActionText), nameof(PrimaryActionHelp))]
    [NotifyPropertyChangedFor(nameof(IsConnectionActive), nameof(ShowStatistics), nameof(IsServiceAvailable), nameof(ConnectionLockedReason))]
    [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
    private ConnectionVisualState _visualState;

    /// <summary>Raw id of the active (connected/connecting) tunnel.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveTunnelText), nameof(ActiveTunnelDisplayName))]
    private string? _activeTunnel;

    /// <summary>Raw id of the selected tunnel.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
    private string? _selectedTunnel;

    /// <summary>Formatted connection duration.</summary>
    [ObservableProperty]
    private string _durationText = string.Empty;

    /// <summary>Formatted last handshake time.</summary>
    [ObservableProperty]
    private string _lastHandshakeText = string.Empty;

    /// <summary>Received bytes, human readable.</summary>
    [ObservableProperty]
    private string _receivedText = string.Empty;

    /// <summary>Sent bytes, human readable.</summary>
    [ObservableProperty]
    private string _sentText = string.Empty;

    /// <summary>Whether the service permits connecting right now.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionLockedReason))]
    [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
    private bool _canConnect;

    /// <summary>Whether the service permits disconnecting right now.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionLockedReason))]
    [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
    private bool _canDisconnect;

    /// <summary>Whether a new tunnel may be added — the rename action additionally needs <see cref="CanEditTunnels"/>.</summary>
    [ObservableProperty]
    private bool _canAddTunnels;

    /// <summary>Whether the selected tunnel may be renamed.</summary>
    [ObservableProperty]
    private bool _canEditTunnels;

    /// <summary>Whether the selected tunnel may be deleted.</summary>
    [ObservableProperty]
    private bool _canDeleteTunnels;

    /// <summary>Whether a tunnel source may be imported.</summary>
    [ObservableProperty]
    private bool _canImportTunnels;

    /// <summary>Whether the selected tunnel's details may be opened.</summary>
    [ObservableProperty]
    private bool _canViewDetails;

    /// <summary>Whether the install holds a device profile — gates the profile-management areas.</summary>
    [ObservableProperty]
    private bool _hasProfileKey;

    /// <summary>Whether a newer profile version may be fetched now.</summary>
    [ObservableProperty]
    private bool _canUpdateProfile;

    /// <summary>Whether a device token is stored — the device area reads it.</summary>
    [ObservableProperty]
    private bool _hasDeviceToken;

    /// <summary>Whether an install package may be applied now.</summary>
    [ObservableProperty]
    private bool _canImportInstallKey;

    /// <summary>Whether installing the new key would replace the one installed — a single or configured install; the import copy warns.</summary>
    [ObservableProperty]
    private bool _needsNewKey;

    /// <summary>The contact greeting, when the profile names one.</summary>
    [ObservableProperty]
    private string? _greeting;

    /// <summary>«Status: <c>Active</c> — last checked …» / «Last known status: …», when the install has a device token.</summary>
    [ObservableProperty]
    private string? _deviceStateText;

    /// <summary>The device notice for Suspended/Revoked installs.</summary>
    [ObservableProperty]
    private string? _deviceNotice;

    /// <summary>The organisation notice when the last policy refresh failed.</summary>
    [ObservableProperty]
    private string? _policyNotice;

    /// <summary>Whether diagnostics may be sent now — off while a protected action awaits.</summary>
    [ObservableProperty]
    private bool _canSendDiagnostics = true;

    /// <summary>The operations a known restrictive policy permits the local profile to perform — names every refusal discreetly.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _operationsManagedByPolicy = Array.Empty<string>();

    /// <summary>Whether a user-initiated connect or disconnect is in flight.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
    private bool _isBusy;

    /// <summary>The error panel (empty when there is no error).</summary>
    [ObservableProperty]
    private ErrorViewModel? _error;

    /// <summary>The semantic value for a visual state — independent of the localized text.</summary>
    public static string TokenOf(ConnectionVisualState state) => state switch
    {
        ConnectionVisualState.Connected => "Connected",
        ConnectionVisualState.Connecting or ConnectionVisualState.Disconnecting => "Connecting",
        ConnectionVisualState.Error or ConnectionVisualState.ServiceUnavailable => "Error",
        _ => "Disconnected",
    };

    /// <summary>Reads the initial state from the service (retried until it is reachable).</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Any IpcClientException is handled inside the refresh. An unreachable service leaves the
        // window in ServiceUnavailable with a reconnect timer scheduled, so the device sync is
        // skipped and the timer keeps retrying.
        await RefreshFromServiceAsync(cancellationToken);
        if (!IsServiceAvailable)
        {
            return;
        }

        try
        {
            // Runs only once the service has answered the first refresh.
            await _service.SyncDeviceAsync(cancellationToken);
        }
        catch (IpcClientException)
        {
            // Best effort; the window keeps working without it.
        }
    }

    /// <summary>Asks the shell to show an offered service version change and remembers the notice.</summary>
    public void RequestProfileUpdatePrompt(ProfileUpdateOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        // The notice id and prompt time are recorded here so that ApplyDevice neither re-offers
        // this notice nor shows another one within the quiet period.
        _promptedNotice = offer.NoticeId;
        _lastPromptAt = _time.GetUtcNow();
        ProfileUpdatePromptRequested?.Invoke(this, offer);
    }

    /// <summary>Shows a failure raised outside the view model, with its retry.</summary>
    public void ReportFailure(IpcClientException exception, Func<CancellationToken, Task> retry)
    {
        ArgumentNullException.ThrowIfNull(exception);
        HandleFailure(exception, retry);
    }

    /// <summary>An accepted application completes the update — the prompt closes.</summary>
    public void NotifyProfileUpdateApplied(ProfileResult result) => ProfileUpdateApplied?.Invoke(this, result);

    /// <summary>Refreshes only the tunnel list (after import/add/rename/delete).</summary>
    public async Task RefreshTunnelsAsync(CancellationToken cancellationToken)
    {
        try
        {
            ApplyTunnels(await _service.ListTunnelsAsync(cancellationToken));
        }
        catch (IpcClientException exception)
        {
            // A failed list refresh retries with a full refresh (state and list), not the list
            // call alone.
            HandleFailure(exception, RefreshFromServiceAsync);
        }
    }

    /// <summary>Applies a tunnel list (from state or list calls), preserving the selection when possible.</summary>
    public void ApplyTunnels(IReadOnlyList<TunnelSummary> tunnels)
    {
        ArgumentNullException.ThrowIfNull(tunnels);
        _summaries = tunnels;
        // Must be assigned before the choices are built, because ShownNameOf reads _labels.
        _labels = ManagedTunnelLabel.LabelsOf(
            tunnels,
            tunnel => tunnel.Id,
            tunnel => tunnel.DisplayName,
            tunnel => tunnel.IsLocked,
            tunnel => tunnel.IsFromPackage ?? tunnel.IsLocked,
            _profileLabel,
            _tunnelLabels?.Select(item => (item.Name, item.Label)));
        var incoming = tunnels.Select(tunnel => tunnel.Id).ToList();
        var incomingChoices = tunnels.Select(tunnel =>
            new TunnelChoice(tunnel.Id, ShownNameOf(tunnel.Id, tunnel.DisplayName) ?? tunnel.DisplayName, tunnel.IsLocked)).ToList();
        // The names collection is rebuilt only when the ids or their order differ (ordinal), so an
        // unchanged list raises no collection reset.
        if (!incoming.SequenceEqual(TunnelNames, StringComparer.Ordinal))
        {
            TunnelNames.Clear();
            foreach (var name in incoming)
            {
                TunnelNames.Add(name);
            }
        }

        // Uses TunnelChoice's own equality, so a changed display name or lock flag also triggers a
        // rebuild.
        if (!incomingChoices.SequenceEqual(TunnelChoices))
        {
            // Clearing a collection bound to a selector can reset the selection, so the id is
            // saved first and written back afterwards.
            var selectedId = SelectedTunnel;
            TunnelChoices.Clear();
            foreach (var choice in incomingChoices)
            {
                TunnelChoices.Add(choice);
            }

            SelectedTunnel = selectedId;
            // A label change can alter the active tunnel's shown name without changing
            // ActiveTunnel, so both texts are raised explicitly.
            OnPropertyChanged(nameof(ActiveTunnelText));
            OnPropertyChanged(nameof(ActiveTunnelDisplayName));
        }

        var active = tunnels.FirstOrDefault(tunnel => tunnel.IsActive)?.Id;
        // A selection that is null or no longer listed (deleted or renamed) falls back to the
        // listed active tunnel, then ActiveTunnel, then the first entry. An empty list leaves it
        // null.
        if (SelectedTunnel is null || !incoming.Contains(SelectedTunnel, StringComparer.Ordinal))
        {
            SelectedTunnel = active ?? ActiveTunnel ?? incoming.FirstOrDefault();
        }

        // HasTunnels is computed from TunnelNames and has no generated notification, and the
        // toggle's CanExecute depends on SelectedTunnel.
        OnPropertyChanged(nameof(HasTunnels));
        ToggleConnectionCommand.NotifyCanExecuteChanged();
        TunnelsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Null and an empty list count as different. Lists compare element by element in order.
    /// </summary>
    private static bool SameLabels(IReadOnlyList<TunnelLabel>? first, IReadOnlyList<TunnelLabel>? second)
        => (first, second) switch
        {
            (null, null) => true,
            (null, _) or (_, null) => false,
            _ => first.SequenceEqual(second),
        };

    /// <summary>
    /// A null device clears NeedsNewKey, the greeting, the state line and the notice. Profile
    /// labels then become null, which re-labels the list if they were set before.
    /// </summary>
    private void ApplyDevice(DeviceStatus? device)
    {
        NeedsNewKey = device?.NeedsNewKey == true;
        var firstName = device?.FirstName;
        Greeting = firstName is null ? null : LocalizedFormat.Format(Strings.Main_Greeting, firstName);
        var profileLabel = ManagedTunnelLabel.Validate(device?.ProfileName); // re-validated here too
        var labels = ManagedTunnelLabel.ValidateList(device?.TunnelLabels?.Select(item => (item.Name, item.Label)));
        // The labels are reapplied only on a real change, because ApplyTunnels rebuilds the lists
        // and raises TunnelsChanged.
        if (!string.Equals(profileLabel, _profileLabel, StringComparison.Ordinal) || !SameLabels(labels, _tunnelLabels))
        {
            // The fields must be set before ApplyTunnels, which reads _profileLabel and
            // _tunnelLabels.
            _profileLabel = profileLabel;
            _tunnelLabels = labels;
            OnPropertyChanged(nameof(ProfileLabel));
            ApplyTunnels(_summaries); // window titles and the lists follow the profile's own name
            OnPropertyChanged(nameof(ActiveTunnelText));
            OnPropertyChanged(nameof(ActiveTunnelDisplayName));
        }

        DeviceStateText = device is null ? null : TextOf(device);
        DeviceNotice = device?.State switch
        {
            "suspended" => Strings.Device_NoticeSuspended,
            "revoked" => Strings.Device_NoticeRevoked,
            _ => null,
        };
        // A pending update is offered once per notice.
        if (device is { UpdatePending: true } && CanUpdateProfile && device.UpdateNoticeId != _promptedNotice)
        {
            // The notice is marked as offered even when the quiet period suppresses the prompt, so
            // it is not offered later. For example, a prompt at t=0 s followed by a new notice at
            // t=40 s gives 40 s < 60 s: nothing is shown, and that notice is not offered again.
            _promptedNotice = device.UpdateNoticeId;
            var now = _time.GetUtcNow(); // a prompt just shown keeps the next one waiting for the quiet period
            if (_lastPromptAt is not { } last || now - last >= ProfilePromptQuietPeriod)
            {
                RequestProfileUpdatePrompt(new ProfileUpdateOffer(device.UpdateSerial, device.UpdateNoticeId, device.UpdateInterruptsTunnel));
            }
        }
    }

    /// <summary>The device status line, followed by the refused-update note where the update was refused.</summary>
    private static string TextOf(DeviceStatus device)
        => device.UpdateRefused
            ? StateTextOf(device) + " " + Strings.Device_UpdateRefused
            : StateTextOf(device);

    /// <summary>
    /// An "unknown" state shows the last known state when there is one, still stamped with
    /// CheckedAt.
    /// </summary>
    private static string StateTextOf(DeviceStatus device)
        => device.State != "unknown"
            ? LocalizedFormat.Format(Strings.Device_StateLine, NameOf(device.State), DisplayFormatter.FormatTimestamp(device.CheckedAt))
            : device.LastKnownState is { } last
                ? LocalizedFormat.Format(Strings.Device_StateUnknownWithLast, NameOf(last), DisplayFormatter.FormatTimestamp(device.CheckedAt))
                : Strings.Device_StateUnknown;

    /// <summary>
    /// Any unrecognised state string shows as unknown.
    /// </summary>
    private static string NameOf(string state) => state switch
    {
        "active" => Strings.Device_StateActive,
        "suspended" => Strings.Device_StateSuspended,
        "revoked" => Strings.Device_StateRevoked,
        _ => Strings.Device_StateUnknown,
    };

    /// <summary>Selects <paramref name="name"/> and connects it now.</summary>
    public Task ConnectToAsync(string name, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        SelectedTunnel = name;
        return ConnectCoreAsync(name, cancellationToken);
    }

    /// <summary>Runs the disconnect.</summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // IsBusy disables the toggle command before the call, and Disconnecting shows progress
        // until the service replies.
        IsBusy = true;
        Error = null;
        VisualState = ConnectionVisualState.Disconnecting;
        try
        {
            ApplyState(await _service.DisconnectAsync(cancellationToken));
        }
        catch (IpcClientException exception)
        {
            // The panel's retry repeats the disconnect.
            HandleFailure(exception, DisconnectAsync);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Re-evaluates the clock-derived texts (invoked once per second and by tests).</summary>
    public void RefreshClock()
    {
        // A clock tick posted before Dispose can still run afterwards.
        if (_disposed)
        {
            return;
        }

        var now = _time.GetUtcNow();
        // A duration is shown only while connected with a known start. For example, a start 65 s
        // ago gives a 65 s span.
        DurationText = VisualState == ConnectionVisualState.Connected && _connectedSince is { } since
            ? DisplayFormatter.FormatDuration(now - since)
            : string.Empty;
        LastHandshakeText = DisplayFormatter.FormatHandshake(_lastHandshake, now);
        Update.Refresh(); // ticks the check countdown / the status display
        ClockTicked?.Invoke(this, EventArgs.Empty); // re-evaluates the startup error time-out
    }

    /// <summary>Applies a service state snapshot (from event or synchronous result).</summary>
    public void ApplyState(ServiceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Any snapshot means the service answered, so a pending reconnect attempt is dropped.
        CancelReconnect();
        // Captured before VisualState is overwritten. It lets the service-unavailable error clear
        // once the service is back.
        var wasUnavailable = VisualState == ConnectionVisualState.ServiceUnavailable;
        VisualState = state.Status switch
        {
            "connected" => ConnectionVisualState.Connected,
            "connecting" => ConnectionVisualState.Connecting,
            "disconnecting" => ConnectionVisualState.Disconnecting,
            "failed" => ConnectionVisualState.Error,
            _ => ConnectionVisualState.Disconnected,
        };
        // Stored before ActiveTunnel is set, because the display-name getter reads it. The
        // explicit notifications cover the case where the id is unchanged and the generated setter
        // raises nothing.
        _activeDisplayName = state.ActiveTunnelDisplayName;
        ActiveTunnel = state.ActiveTunnel;
        OnPropertyChanged(nameof(ActiveTunnelText));
        OnPropertyChanged(nameof(ActiveTunnelDisplayName));
        _connectedSince = state.ConnectedSince;
        _lastHandshake = state.LastHandshake;
        ReceivedText = DisplayFormatter.FormatBytes(state.ReceivedBytes);
        SentText = DisplayFormatter.FormatBytes(state.SentBytes);
        CanConnect = state.CanConnect;
        CanDisconnect = state.CanDisconnect;
        ManualTunnelsAllowed = state.ManualTunnelsAllowed;
        CanManageTunnels = state.CanManageTunnels;
        CanAddTunnels = state.CanAddTunnels;
        CanEditTunnels = state.CanEditTunnels;
        CanDeleteTunnels = state.CanDeleteTunnels;
        CanImportTunnels = state.CanImportTunnels;
        CanViewDetails = state.CanViewDetails;
        HasProfileKey = state.HasProfileKey;
        // Must be set before ApplyDevice, which only offers a pending update while
        // CanUpdateProfile is true.
        CanUpdateProfile = state.CanUpdateProfile;
        HasDeviceToken = state.HasDeviceToken;
        CanImportInstallKey = state.CanImportInstallKey;
        ApplyDevice(state.Device);
        CanSendDiagnostics = state.CanSendDiagnostics;
        OperationsManagedByPolicy = state.OperationsManagedByPolicy;
        // A restrictive policy error takes precedence over the not-refreshed notice.
        PolicyNotice = state.PolicyErrorCode is not null ? Strings.Policy_RestrictiveNotice
            : state.PolicyRefreshFailed ? LocalizedFormat.Format(Strings.Policy_NotRefreshedNotice, DisplayFormatter.FormatTimestamp(state.PolicyRefreshedAt))
            : null;
        // An existing selection is kept; only an empty one is filled.
        if (SelectedTunnel is null)
        {
            SelectedTunnel = state.ActiveTunnel ?? TunnelNames.FirstOrDefault();
        }

        Update.Apply(state.Update);
        if (VisualState == ConnectionVisualState.Error)
        {
            // The retry reconnects the failing tunnel. With no tunnel known there is no retry. A
            // missing error code maps as "tunnel_failed".
            var context = state.ActiveTunnel ?? SelectedTunnel ?? string.Empty;
            ShowError(ErrorMapper.FromCode(state.ErrorCode ?? "tunnel_failed", _time.GetUtcNow()), context.Length == 0 ? null : token => ConnectCoreAsync(context, token));
        }
        else if (VisualState == ConnectionVisualState.Connected || wasUnavailable)
        {
            // A plain Disconnected snapshot keeps any shown error unless the service was
            // unavailable just before.
            Error = null;
        }

        // Updates the duration for the new ConnectedSince at once instead of on the next tick.
        RefreshClock();
        StateApplied?.Invoke(this, state);
    }

    /// <summary>Tries to reach the service again.</summary>
    [RelayCommand]
    private Task RetryServiceAsync(CancellationToken cancellationToken) => RefreshFromServiceAsync(cancellationToken);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so posted state, reconnect and clock callbacks that arrive later do nothing.
        _disposed = true;
        _service.StateChanged -= OnServiceStateChanged;
        _service.ConnectionLost -= OnServiceConnectionLost;
        _clock.Dispose();
        CancelReconnect();
    }

    private async Task ConnectCoreAsync(string name, CancellationToken cancellationToken)
    {
        IsBusy = true;
        Error = null;
        // Set ahead of the reply so the active line names the tunnel while connecting. The
        // service's snapshot then replaces it.
        ActiveTunnel = name;
        VisualState = ConnectionVisualState.Connecting;
        try
        {
            ApplyState(await _service.ConnectAsync(name, cancellationToken));
        }
        catch (IpcClientException exception)
        {
            // The retry captures this name, not SelectedTunnel, which may have changed since.
            HandleFailure(exception, token => ConnectCoreAsync(name, token));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshFromServiceAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Both calls must succeed before anything is applied. A failure leaves the previous
            // display. The list is applied first so the names exist when the state picks a
            // selection.
            var state = await _service.SubscribeAsync(cancellationToken);
            var tunnels = await _service.ListTunnelsAsync(cancellationToken);
            ApplyTunnels(tunnels);
            ApplyState(state);
        }
        catch (IpcClientException exception)
        {
            HandleFailure(exception, RefreshFromServiceAsync);
        }
    }

    private void HandleFailure(IpcClientException exception, Func<CancellationToken, Task> retry)
    {
        // An unreachable service takes the unavailable path with its own periodic retry, so the
        // caller's retry is not used.
        if (exception.IsServiceUnreachable)
        {
            SetServiceUnavailable(exception.Code, exception.GetType().Name);
            return;
        }

        // Only an in-flight transition becomes Error. A failure while connected or disconnected
        // keeps the visual state and just shows the panel.
        if (VisualState is ConnectionVisualState.Connecting or ConnectionVisualState.Disconnecting)
        {
            VisualState = ConnectionVisualState.Error;
        }

        ShowError(ErrorMapper.FromException(exception, _time.GetUtcNow()), retry);
    }

    private void SetServiceUnavailable(string? code, string? exceptionType)
    {
        // A connection loss can be posted before Dispose and run afterwards.
        if (_disposed)
        {
            return;
        }

        // Only action permissions are cleared. Profile, device and diagnostics fields keep their
        // last values until the next snapshot.
        VisualState = ConnectionVisualState.ServiceUnavailable;
        CanConnect = false;
        CanDisconnect = false;
        ManualTunnelsAllowed = false;
        CanManageTunnels = false;
        CanAddTunnels = false;
        CanEditTunnels = false;
        CanDeleteTunnels = false;
        CanImportTunnels = false;
        CanUpdateProfile = false;
        CanImportInstallKey = false;
        // Cleared so a stale start time is not reused once the service returns.
        _connectedSince = null;
        ShowError(ErrorMapper.FromCode(code, _time.GetUtcNow(), null, exceptionType), RefreshFromServiceAsync);
        RefreshClock();
        // Each failed refresh comes back here and schedules the next attempt, which gives the 5 s
        // cadence.
        ScheduleReconnect();
    }

    private void ShowError(UserError error, Func<CancellationToken, Task>? retry)
    {
        // Declared before construction so the dismiss callback can compare against it. Dismissing
        // an older panel after a newer one replaced it leaves the newer one in place.
        ErrorViewModel? panel = null;
        panel = new ErrorViewModel(error, _clipboard, retry, () =>
        {
            if (ReferenceEquals(Error, panel))
            {
                Error = null;
            }
        }, ErrorActions);
        Error = panel;
    }

    private void ScheduleReconnect()
    {
        CancelReconnect();
        // One-shot timer (infinite period). The state is checked again on the dispatcher because a
        // snapshot may have arrived in the meantime. The refresh handles its own
        // IpcClientException, so the task is not awaited.
        _reconnectTimer = _time.CreateTimer(_ => _dispatcher.Post(() =>
        {
            if (!_disposed && VisualState == ConnectionVisualState.ServiceUnavailable)
            {
                _ = RefreshFromServiceAsync(CancellationToken.None);
            }
        }), null, ReconnectDelay, Timeout.InfiniteTimeSpan);
    }

    private void CancelReconnect()
    {
        // Nulled so a second cancel, or Dispose after ApplyState, does nothing.
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
    }

    /// <summary>
    /// Service events arrive off the UI thread, so state is applied through the dispatcher.
    /// </summary>
    private void OnServiceStateChanged(object? sender, ServiceState state) =>
        _dispatcher.Post(() =>
        {
            if (!_disposed)
            {
                ApplyState(state);
            }
        });

    private void OnServiceConnectionLost(object? sender, EventArgs e) =>
        _dispatcher.Post(() => SetServiceUnavailable("connection_lost", null));
}
