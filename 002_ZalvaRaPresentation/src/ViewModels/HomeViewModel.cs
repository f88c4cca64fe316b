using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Composes the home screen from the existing <see cref="MainViewModel"/> state machine.
/// </summary>
public sealed class HomeViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Main properties whose change can alter SiteName or site choice. Adding a new input to
    /// SiteName without listing it here leaves the pill stale.
    /// </summary>
    private static readonly string[] _siteDependencies =
    [
        nameof(MainViewModel.VisualState),
        nameof(MainViewModel.ActiveTunnel),
        nameof(MainViewModel.ActiveTunnelDisplayName),
        nameof(MainViewModel.SelectedTunnel),
        nameof(MainViewModel.HasTunnels)
    ];

    /// <summary>
    /// Every computed property of this view. A new one must be added here, or bindings to it never
    /// update.
    /// </summary>
    private static readonly string[] _derived =
    [
        nameof(SiteName),
        nameof(SitePillText),
        nameof(HasSitePill),
        nameof(CanChooseSite),
        nameof(PowerButtonText),
        nameof(PowerButtonHelp),
        nameof(PowerButtonLockedReason),
        nameof(IsTransitioning)
    ];

    private bool _disposed;

    public HomeViewModel(MainViewModel main)
    {
        ArgumentNullException.ThrowIfNull(main);
        Main = main;
        Main.PropertyChanged += OnMainPropertyChanged;
    }

    public MainViewModel Main { get; }

    public ConnectionVisualState VisualState => Main.VisualState;

    public string StatusText => Main.StatusText;

    public string StatusToken => Main.StatusToken;

    public bool IsTransitioning => Main.VisualState is ConnectionVisualState.Connecting or ConnectionVisualState.Disconnecting;

    public bool IsConnectionActive => Main.IsConnectionActive;

    public string DurationText => Main.DurationText;

    public IAsyncRelayCommand ToggleConnectionCommand => Main.ToggleConnectionCommand;

    /// <summary>
    /// Primary action, phrased from the current state.
    /// </summary>
    public string PowerButtonText => Main.PrimaryActionText;

    public string PowerButtonHelp => Main.PrimaryActionHelp;

    public string PowerButtonLockedReason => Main.ConnectionLockedReason;

    /// <summary>
    /// The displayable site of the active (or intended) tunnel. Never the raw
    /// identifier; <c>null</c> when there is nothing to show, which collapses the pill.
    /// </summary>
    public string? SiteName
    {
        get
        {
            // While connected, the live tunnel's name wins over the selection, so changing the
            // selection cannot relabel an active connection.
            if (Main.IsConnectionActive
                && Main.ActiveTunnelDisplayName is { } active)
            {
                return active;
            }

            // When idle, the selection wins; with no selection it falls back to the active name,
            // which may be null.
            return Main.SelectedTunnel is { } selected
                ? Main.DisplayNameOf(selected)
                : Main.ActiveTunnelDisplayName;
        }
    }

    /// <summary>Localized "active tunnel / site" caption.</summary>
    public string SitePillText
        => SiteName is { } name
            ? LocalizedFormat.Format(Strings.Main_ActiveTunnel, name)
            : string.Empty;

    public bool HasSitePill => SiteName is not null;

    public ObservableCollection<TunnelChoice> TunnelChoices => Main.TunnelChoices;

    public string SelectedTunnel
    {
        get => Main.SelectedTunnel;
        set => Main.SelectedTunnel = value;
    }

    public bool HasTunnels => Main.HasTunnels;

    public bool CanChooseSite => Main.HasTunnels && Main.IsServiceAvailable && !Main.IsConnectionActive;

    /// <summary>
    /// Single bridge from the legacy state machine to the composed surface. Any change
    /// that can affect a derived value re-announces those values so the hero updates
    /// without bespoke wiring per source property.
    /// </summary>
    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Forwarded as-is, so any Main property that shares a name with one here (StatusText,
        // DurationText, VisualState...) refreshes its pass-through. A null name means "everything
        // changed" and is passed on unchanged.
        OnPropertyChanged(e.PropertyName);

        // Power button text, help and locked reason are not in the dependency list, so they
        // refresh only when CanConnect, CanDisconnect or a site dependency changes. A change to
        // PrimaryActionText alone reaches this view only by its own name, never as
        // PowerButtonText.
        var affectsComposition = e.PropertyName is null
            || _siteDependencies.Contains(e.PropertyName, StringComparer.Ordinal)
            || e.PropertyName is nameof(MainViewModel.CanConnect) or nameof(MainViewModel.CanDisconnect);

        if (!affectsComposition)
        {
            return;
        }

        foreach (var relayed in _derived)
        {
            OnPropertyChanged(relayed);
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls are harmless; the handler is removed once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Main may outlive this view; without unsubscribing, Main keeps this instance alive and
        // keeps raising events into it.
        Main.PropertyChanged -= OnMainPropertyChanged;
    }
}
