using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Presentation.Statistics;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Drives the statistics view: throughput, total traffic, peers, connection duration and the
/// recorded session history.
/// <para>
/// <b>No status polling.</b> Service state arrives through
/// <see cref="MainViewModel.StateApplied"/>; this view model neither starts nor stops a timer.
/// Durations and quality labels are refreshed on <see cref="MainViewModel"/>'s clock ticks.
/// </para>
/// </summary>
/// <remarks>
/// <b>Tunnel addresses and DNS</b> come from the service's <c>GetTunnel</c> response, and only while
/// <see cref="MainViewModel.CanViewDetails"/>. The recorded-session list carries no addresses.
/// </remarks>
public sealed partial class StatisticsViewModel : ObservableObject, IDisposable
{
    /// <summary>Most recent session records shown in the history list.</summary>
    public const int RecentSessionCount = 10;

    private readonly IServiceClient _service;
    private readonly IClipboardService _clipboard;
    private readonly TimeProvider _time;
    private readonly ThroughputSeries _series = new();

    private string? _sessionKey;
    private string? _activeTunnel;
    private string? _detailsTunnel;
    private DateTimeOffset? _lastHandshake;
    private bool _sessionsLoaded;
    private bool _disposed;

    /// <summary>Last <see cref="RecentSessionCount"/> recorded sessions, newest first.</summary>
    public ObservableCollection<SessionItemViewModel> RecentSessions { get; } = [];

    /// <summary>Throughput samples of the current live session for the graph.</summary>
    public ObservableCollection<ThroughputPoint> ThroughputPoints { get; } = [];

    /// <summary>Creates a statistics view model that mirrors <paramref name="main"/>.</summary>
    public StatisticsViewModel(
        MainViewModel main,
        IServiceClient service,
        IClipboardService clipboard,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(time);

        Main = main;
        _service = service;
        _clipboard = clipboard;
        _time = time;

        // Texts start at formatted zeros so the view never binds to null before the first state
        // arrives.
        ReceivedRateText = DisplayFormatter.FormatRate(0);
        SentRateText = DisplayFormatter.FormatRate(0);
        TotalReceivedText = DisplayFormatter.FormatBytes(0);
        TotalSentText = DisplayFormatter.FormatBytes(0);
        LastHandshakeText = DisplayFormatter.FormatHandshake(null, time.GetUtcNow());
        DetailsNotice = Strings.Statistics_DetailsWhenConnected;

        // Subscriptions hold this instance alive from MainViewModel until Dispose removes them.
        Main.StateApplied += OnStateApplied;
        Main.ClockTicked += OnClockTicked;
    }

    /// <summary>The window's main view model; the caller owns it.</summary>
    public MainViewModel Main { get; }

    /// <summary>Shell behaviour for the error panel's navigation actions; null in isolated tests.</summary>
    public IErrorActionHandler? ErrorActions { get; set; }

    /// <summary>True when at least one session has been recorded, so the empty state can show.</summary>
    public bool HasSessions => RecentSessions.Count > 0;

    /// <summary>Localized connection-quality label.</summary>
    public string QualityText => Quality switch
    {
        ConnectionQuality.Good => Strings.Statistics_QualityGood,
        ConnectionQuality.Medium => Strings.Statistics_QualityMedium,
        ConnectionQuality.Poor => Strings.Statistics_QualityPoor,
        _ => Strings.Statistics_QualityUnknown,
    };

    /// <summary>
    /// Stable token for <see cref="Quality"/>, so a style trigger can match one value per style.
    /// </summary>
    public string QualityToken => Quality.ToString();

    /// <summary>True while tunnel addresses/DNS are visible; false shows a neutral notice instead.</summary>
    public bool HasDetails => AddressesText is not null;

    /// <summary>Applies shared state; see the class documentation for how it is produced.</summary>
    public void Apply(ServiceState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Captured before IsConnected is overwritten, so the connected-to-disconnected edge below
        // can be detected.
        bool wasConnected = IsConnected;
        bool connected = state.Status == "connected";

        // The session key joins tunnel and connect time, so a reconnect to the same tunnel, with a
        // new ConnectedSince, still starts a fresh graph. Two disconnected states both give null.
        string? sessionKey = connected
            ? string.Concat(state.ActiveTunnel, '|', state.ConnectedSince?.UtcTicks)
            : null;

        // Any change of session, or any disconnected state, drops the samples; otherwise rates
        // from the previous session would be differenced against new byte counters.
        if (!connected || !string.Equals(sessionKey, _sessionKey, StringComparison.Ordinal))
        {
            _series.Reset();
            ThroughputPoints.Clear();
        }

        _sessionKey = sessionKey;
        _activeTunnel = connected ? state.ActiveTunnel : null;

        // Set before RefreshQuality, which reads IsConnected to decide between evaluating and
        // Unknown.
        IsConnected = connected;

        if (connected)
        {
            int added = _series.Add(_time.GetUtcNow(), state.ReceivedBytes, state.SentBytes);
            AppendPoints(added);
        }

        // Rates come from the series, not the state; after a reset or with too few samples Latest
        // is null and both rates show zero.
        ThroughputPoint? current = _series.Latest;
        ReceivedRateText = DisplayFormatter.FormatRate(current?.ReceivedBytesPerSecond ?? 0);
        SentRateText = DisplayFormatter.FormatRate(current?.SentBytesPerSecond ?? 0);

        PeakBytesPerSecond = _series.Peak;

        // Totals read zero while disconnected instead of keeping the last session's counts.
        TotalReceivedText = DisplayFormatter.FormatBytes(connected ? state.ReceivedBytes : 0);
        TotalSentText = DisplayFormatter.FormatBytes(connected ? state.SentBytes : 0);

        // Cleared before RefreshQuality so a disconnected state evaluates with no handshake.
        _lastHandshake = connected ? state.LastHandshake : null;
        RefreshQuality();

        if (!connected)
        {
            ClearDetails(Strings.Statistics_DetailsWhenConnected);
        }
        else if (IsDetailsExpanded
            && !string.Equals(_activeTunnel, _detailsTunnel, StringComparison.Ordinal))
        {
            // Details are on screen for a tunnel, and the service reports a different tunnel
            // active now. Endpoints are infrastructure (server location): never carry them over.
            _ = LoadDetailsAsync(CancellationToken.None);
        }

        // The tunnel ended, so the session history changed; reload it if it was loaded before.
        if (wasConnected && !connected && _sessionsLoaded)
        {
            _ = LoadSessionsAsync(CancellationToken.None);
        }
    }

    /// <summary>Re-evaluates quality and the last-handshake age against a new clock reading.</summary>
    public void RefreshQuality()
    {
        DateTimeOffset now = _time.GetUtcNow();
        // Quality is Unknown whenever not connected, whatever the last handshake was.
        Quality = IsConnected
            ? ConnectionQualityEvaluator.Evaluate(_lastHandshake, now)
            : ConnectionQuality.Unknown;

        LastHandshakeText = DisplayFormatter.FormatHandshake(_lastHandshake, now);
    }

    /// <summary>Detaches from <see cref="MainViewModel"/>; safe to call once.</summary>
    public void Dispose()
    {
        // Guards against detaching the handlers twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Main.StateApplied -= OnStateApplied;
        Main.ClockTicked -= OnClockTicked;
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        await LoadSessionsAsync(cancellationToken);

        if (IsDetailsExpanded)
        {
            await LoadDetailsAsync(cancellationToken);
        }
    }

    [RelayCommand]
    private async Task ToggleDetailsAsync(CancellationToken cancellationToken)
    {
        // Toggling on always reloads, so opened details reflect the current tunnel and permission;
        // toggling off leaves the last values in place.
        IsDetailsExpanded = !IsDetailsExpanded;

        if (IsDetailsExpanded)
        {
            await LoadDetailsAsync(cancellationToken);
        }
    }

    private async Task LoadSessionsAsync(CancellationToken cancellationToken)
    {
        IsLoadingSessions = true;

        try
        {
            SessionList list = await _service.GetSessionsAsync(cancellationToken);
            // Clearing happens only after the fetch succeeds, so a failed reload keeps the
            // previous list on screen.
            RecentSessions.Clear();

            foreach (SessionRecord session in list.Sessions
                .OrderByDescending(session => session.StartedAt)
                .Take(RecentSessionCount))
            {
                // Same masking as the tunnel picker: only alias text changes, and only locally.
                RecentSessions.Add(new SessionItemViewModel(
                    session with { TunnelName = Main.ShownNameOf(session.TunnelId, session.TunnelName) ?? session.TunnelName }));
            }

            // Marks that the list was shown once, which lets Apply reload it when a tunnel ends.
            _sessionsLoaded = true;
            // HasSessions is computed from the collection and has no generated notification, so it
            // is raised by hand after each reload.
            OnPropertyChanged(nameof(HasSessions));
        }
        catch (IpcClientException exception)
        {
            ShowError(exception, LoadSessionsAsync);
        }
        finally
        {
            IsLoadingSessions = false;
        }
    }

    private async Task LoadDetailsAsync(CancellationToken cancellationToken)
    {
        // The tunnel is read once before awaiting; the fetched details belong to this value even
        // if Apply changes _activeTunnel meanwhile.
        string? tunnel = _activeTunnel;

        if (tunnel is null)
        {
            ClearDetails(Strings.Statistics_DetailsWhenConnected);
            return;
        }

        // Permission is checked on every load, not only on expand, so a refresh or tunnel switch
        // after losing access replaces details with the not-allowed notice.
        if (!Main.CanViewDetails)
        {
            ClearDetails(Strings.Statistics_DetailsNotAllowed);
            return;
        }

        IsLoadingDetails = true;

        try
        {
            TunnelDetails details = await _service.GetTunnelAsync(tunnel, cancellationToken);
            // The tunnel ended or changed while fetching; Apply already handled the new state.
            if (!string.Equals(tunnel, _activeTunnel, StringComparison.Ordinal))
            {
                return;
            }

            // The tunnel is recorded only after a successful fetch, so a failed load leaves no
            // tunnel marked as shown and Apply retries on the next mismatch.
            _detailsTunnel = tunnel;

            AddressesText = TextOf(details.Addresses);
            DnsText = TextOf(details.DnsServers);
            // One endpoint per remote peer; the section is about that server location.
            ServerText = TextOf(details.Peers.Select(peer => peer.Endpoint).OfType<string>());
            DetailsNotice = null;
        }
        catch (IpcClientException exception)
        {
            // On failure no stale addresses stay visible and the notice is cleared, because the
            // error panel explains the state instead.
            ClearDetails(notice: null);
            ShowError(exception, LoadDetailsAsync);
        }
        finally
        {
            IsLoadingDetails = false;
        }
    }

    private static string TextOf(IEnumerable<string> values)
    {
        string text = ListInput.Join(values);
        // An empty list shows the localized "none" text, never a blank line.
        return text.Length == 0 ? Strings.Common_None : text;
    }

    private void ClearDetails(string? notice)
    {
        _detailsTunnel = null;
        AddressesText = null;
        DnsText = null;
        ServerText = null;
        DetailsNotice = notice;
    }

    private void AppendPoints(int added)
    {
        IReadOnlyList<ThroughputPoint> points = _series.Points;

        // Only the tail that belongs to the newly added samples is copied; the rest stay bound.
        for (int i = Math.Max(0, points.Count - added); i < points.Count; i++)
        {
            ThroughputPoints.Add(points[i]);
        }

        // The bound collection keeps at most 60 points; with 62 present, the two oldest are
        // removed from the front.
        while (ThroughputPoints.Count > ThroughputSeries.Capacity)
        {
            ThroughputPoints.RemoveAt(0);
        }
    }

    private void ShowError(
        IpcClientException exception,
        Func<CancellationToken, Task> retry)
    {
        // Declared first so the dismiss lambda can capture the variable and compare against the
        // finished instance.
        ErrorViewModel? panel = null;
        panel = new ErrorViewModel(
            ErrorMapper.FromException(exception, _time.GetUtcNow()),
            _clipboard,
            retry,
            dismiss: () =>
            {
                // A dismiss from an older panel must not clear a newer error that replaced it, so
                // only the panel that is still shown clears itself.
                if (ReferenceEquals(Error, panel))
                {
                    Error = null;
                }
            },
            actions: ErrorActions);

        Error = panel;
    }

    private void OnStateApplied(object? sender, ServiceState state)
    {
        // Guards a notification raised during or after Dispose.
        if (!_disposed)
        {
            Apply(state);
        }
    }

    private void OnClockTicked(object? sender, EventArgs e)
    {
        if (!_disposed)
        {
            RefreshQuality();
        }
    }

    [ObservableProperty]
    public partial bool IsConnected { get; set; }

    [ObservableProperty]
    public partial double PeakBytesPerSecond { get; set; }

    [ObservableProperty]
    public partial string ReceivedRateText { get; set; }

    [ObservableProperty]
    public partial string SentRateText { get; set; }

    [ObservableProperty]
    public partial string TotalReceivedText { get; set; }

    [ObservableProperty]
    public partial string TotalSentText { get; set; }

    [ObservableProperty]
    public partial string LastHandshakeText { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QualityText), nameof(QualityToken))]
    public partial ConnectionQuality Quality { get; set; }

    [ObservableProperty]
    public partial bool IsDetailsExpanded { get; set; }

    [ObservableProperty]
    public partial bool IsLoadingDetails { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetails))]
    public partial string? AddressesText { get; set; }

    [ObservableProperty]
    public partial string? DnsText { get; set; }

    [ObservableProperty]
    public partial string? ServerText { get; set; }

    [ObservableProperty]
    public partial string? DetailsNotice { get; set; }

    [ObservableProperty]
    public partial bool IsLoadingSessions { get; set; }

    /// <summary>Current operation error, if any; null when not in an error state.</summary>
    [ObservableProperty]
    public partial ErrorViewModel? Error { get; set; }
}
