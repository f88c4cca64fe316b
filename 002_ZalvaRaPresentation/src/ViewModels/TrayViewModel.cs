using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Notifications;
using ZalvaRa.Presentation.Preferences;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// One tunnel row in the tray's context menu. A named record EQUAL by value: the
/// context menu may be rebuilt, and an anonymous pair would neither compare
/// declaratively nor read at a glance.
/// </summary>
public sealed record TrayTunnelItemViewModel(string Name, bool IsActive, IAsyncRelayCommand Command);

/// <summary>
/// The tray surface's model: tooltip text, the context menu, and the notices it raises —
/// decided in the presentation layer so the decision is testable rather than wired opaquely in
/// code-behind. The tray is a launcher, never a control surface: the primary action IS
/// <see cref="MainViewModel.ToggleConnectionCommand"/>, tunnels switch, statistics and
/// settings open the window on the matching page, and no value-setting command lives here.
/// </summary>
public sealed partial class TrayViewModel : ObservableObject, IDisposable
{
    private readonly MainViewModel _main;
    private readonly IThemeService _theme;
    private readonly string _productName;
    private readonly TimeProvider _time;
    private readonly ConnectionNotificationPlanner _planner = new();

    public TrayViewModel(MainViewModel main, IThemeService theme, string productName, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentException.ThrowIfNullOrWhiteSpace(productName);
        _main = main;
        _theme = theme;
        _productName = productName;
        _time = time ?? TimeProvider.System;
        // Five subscriptions to longer-lived objects; Dispose must remove each one or this
        // instance stays reachable and keeps raising notices.
        _main.PropertyChanged += OnMainPropertyChanged;
        _main.TunnelsChanged += OnTunnelsChanged;
        _theme.ThemeChanged += OnThemeChanged;
        _main.Update.NotificationRequested += OnUpdateNotification;
        _main.StateApplied += OnStateApplied;
        // The menu is built once here because the collection starts empty and no change event has
        // fired yet.
        RebuildTunnels();
    }

    /// <summary>Raised when the tray should surface an update notice.</summary>
    public event EventHandler<UpdateNotification>? NotificationRequested;

    /// <summary>Raised when the tray should surface an OS connection-state notice.</summary>
    public event EventHandler<ConnectionNotification>? ConnectionNotificationRequested;

    /// <summary>The window's stored preferences. The host keeps this current; nothing
    /// here writes the file.</summary>
    public UserPreferences Preferences
    {
        get => _planner.Preferences;
        // A null copy falls back to the default preferences.
        set => _planner.Preferences = value ?? UserPreferences.Default;
    }

    /// <summary>True while the main window is active; passed to the notification planner.</summary>
    public bool IsMainWindowActive { get; set; }

    /// <summary>The tunnel switcher section of the context menu — hidden when empty.</summary>
    public ObservableCollection<TrayTunnelItemViewModel> Tunnels { get; } = new();

    /// <summary>
    /// Raised only from RebuildTunnels, which is the only place Tunnels changes here.
    /// </summary>
    public bool HasTunnels => Tunnels.Count > 0;

    /// <summary>One honest line: the resolved state, the active tunnel — "service
    /// unavailable" is ordinary text, never a tray failure.</summary>
    public string StatusLine => _main.ActiveTunnel is not null
        && _main.VisualState is ConnectionVisualState.Connected
        ? global::ZalvaRa.Presentation.Formatting.LocalizedFormat.Format(
            global::ZalvaRa.Presentation.Resources.Strings.Tray_StatusWithTunnel,
            _main.StatusText,
            _main.ActiveTunnelDisplayName!)
        : _main.StatusText;

    /// <summary>The tooltip the platform layer renders on the tray icon; longer text wraps.</summary>
    public string ToolTipText => global::ZalvaRa.Presentation.Formatting.LocalizedFormat.Format(
        global::ZalvaRa.Presentation.Resources.Strings.Tray_ToolTip,
        _productName,
        StatusLine);

    /// <summary>The tray icon's explicit state token — one per state, never default-by-negation.</summary>
    public string IconToken => TokenFor(_main.VisualState);

    /// <summary>True when the taskbar is dark. The platform layer swaps the tray-icon ASSET on this.</summary>
    public bool IsTaskbarDark => _theme.IsTaskbarDark;

    public static string TokenFor(ConnectionVisualState state) => MainViewModel.TokenOf(state);

    /// <summary>The toggle's one current meaning — Connect xor Disconnect — mirrored from
    /// the main view model so the tray can never imply an action the window disputes.</summary>
    public string ToggleText => _main.PrimaryActionText;

    /// <summary>The single toggle: the SAME command the window's button runs.</summary>
    public IAsyncRelayCommand ToggleCommand => _main.ToggleConnectionCommand;

    /// <summary>Raised when the tray asks the host to show the main window.</summary>
    public event EventHandler? OpenRequested;

    /// <summary>Raised when the tray asks the host to open the window on a page
    /// (statistics / settings) — the tray raises a section request THEN
    /// <see cref="OpenRequested"/>, so the window lands on the right page.</summary>
    public event EventHandler<AppSection>? SectionRequested;
    /// <summary>
    /// Raised by Quit; the host decides what quitting means.
    /// </summary>
    public event EventHandler? QuitRequested;

    [RelayCommand]
    private void Open() => OpenRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenStatistics() => OpenSection(AppSection.Statistics);

    [RelayCommand]
    private void OpenSettings() => OpenSection(AppSection.Settings);

    private void OpenSection(AppSection section)
    {
        // The section goes out before the open request so the window is already on that page when
        // it is shown.
        SectionRequested?.Invoke(this, section);
        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Quit() => QuitRequested?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        _main.PropertyChanged -= OnMainPropertyChanged;
        _main.TunnelsChanged -= OnTunnelsChanged;
        _theme.ThemeChanged -= OnThemeChanged;
        _main.Update.NotificationRequested -= OnUpdateNotification;
        _main.StateApplied -= OnStateApplied;
    }

    // The decision is this layer's; the show and the notice are the host's, because they are
    // platform objects this layer never references.
    private void OnUpdateNotification(object? sender, UpdateNotification notification)
        => NotificationRequested?.Invoke(this, notification);

    private void OnStateApplied(object? sender, ServiceState state)
    {
        // The display name is replaced by the main view model's shown name for that id, so the
        // notice names the tunnel as the menu does; states with no active tunnel pass unchanged.
        ServiceState notified = state.ActiveTunnel is { } id
            ? state with { ActiveTunnelDisplayName = _main.ShownNameOf(id, state.ActiveTunnelDisplayName) }
            : state;
        // The planner decides whether a notice is due, using the current time and whether the
        // window is active; null means none is raised.
        ConnectionNotification? notification = _planner.Plan(
            notified, _time.GetUtcNow(), IsMainWindowActive);
        if (notification is not null)
        {
            ConnectionNotificationRequested?.Invoke(this, notification);
        }
    }

    private void RebuildTunnels()
    {
        // The whole menu is rebuilt rather than patched, so each row's captured isActive is never
        // stale after a state change.
        Tunnels.Clear();
        foreach (TunnelChoice choice in _main.TunnelChoices)
        {
            string id = choice.Id;
            // A row is active only while a connection is active and its id matches ActiveTunnel
            // under an ordinal comparison.
            bool isActive = _main.IsConnectionActive
                && string.Equals(id, _main.ActiveTunnel, StringComparison.Ordinal);
            // Activating the active row disconnects and any other row connects to it; both are
            // refused while the main view model is busy.
            AsyncRelayCommand command = new(
                token => isActive ? _main.DisconnectAsync(token) : _main.ConnectToAsync(id, token),
                () => (isActive ? _main.CanDisconnect : _main.CanConnect) && !_main.IsBusy);
            Tunnels.Add(new TrayTunnelItemViewModel(choice.DisplayName, isActive, command));
        }
        OnPropertyChanged(nameof(HasTunnels));
    }

    private void OnTunnelsChanged(object? sender, EventArgs e) => RebuildTunnels();

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsTaskbarDark));
        OnPropertyChanged(nameof(IconToken));
    }

    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A state or tunnel change alters which row is active, so the rows are rebuilt as well
            // as the text and icon.
            case nameof(MainViewModel.VisualState):
            case nameof(MainViewModel.ActiveTunnel):
                OnPropertyChanged(nameof(StatusLine));
                OnPropertyChanged(nameof(ToolTipText));
                OnPropertyChanged(nameof(IconToken));
                OnPropertyChanged(nameof(ToggleText));
                RebuildTunnels();
                break;
            // These alter only whether rows can run, so existing commands are re-queried without
            // rebuilding the menu.
            case nameof(MainViewModel.CanConnect):
            case nameof(MainViewModel.CanDisconnect):
            case nameof(MainViewModel.IsBusy):
                foreach (TrayTunnelItemViewModel item in Tunnels)
                {
                    item.Command.NotifyCanExecuteChanged();
                }
                break;
        }
    }
}
