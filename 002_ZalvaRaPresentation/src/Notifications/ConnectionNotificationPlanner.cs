using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Preferences;

namespace ZalvaRa.Presentation.Notifications;

/// <summary>
/// Keeps the last observed state between calls, so one instance must see every state of a session
/// in order.
/// </summary>
public sealed class ConnectionNotificationPlanner
{
    /// <summary>Minimum time before the same toast is shown again.</summary>
    public static readonly TimeSpan RepeatInterval = TimeSpan.FromMinutes(1);

    private readonly Dictionary<string, DateTimeOffset> _shownAt = new(StringComparer.Ordinal);

    private bool _hasBaseline;

    private string? _tunnel;

    private string? _errorCode;

    private string _status = "disconnected";

    public UserPreferences Preferences { get; set; } = UserPreferences.Default;

    /// <param name="windowActive"><see langword="true"/> when the window is visible and not minimized.</param>
    public ConnectionNotification? Plan(ServiceState state, DateTimeOffset now, bool windowActive)
    {
        ArgumentNullException.ThrowIfNull(state);

        string status = state.Status;
        string? tunnel = state.ActiveTunnel;
        // A failure without a code becomes "tunnel_failed", so it still compares and deduplicates.
        // Non-failed states keep no code.
        string? errorCode = status == "failed" ? state.ErrorCode ?? "tunnel_failed" : null;

        string previous = _status;
        // Tunnel names are compared ignoring case, here, in IsLost and in the upper-cased repeat
        // key.
        bool sameTunnel = string.Equals(_tunnel, tunnel, StringComparison.OrdinalIgnoreCase);
        bool unchanged = previous == status && sameTunnel && string.Equals(_errorCode, errorCode, StringComparison.Ordinal);
        bool baselineNotSet = !_hasBaseline;

        // The new state is stored before deciding, so a toast suppressed by preference, an active
        // window or the repeat interval still counts as seen and is not raised later.
        _hasBaseline = true;
        _status = status;
        _tunnel = tunnel;
        _errorCode = errorCode;

        // First observation establishes the state, does not announce it. Only what
        // happens during this session is news: startup with a connection still up
        // must not raise "Connected to …" toasts.
        if (baselineNotSet || unchanged)
        {
            return null;
        }

        ConnectionNotification? notification = Decide(state, previous, sameTunnel, errorCode);
        return notification is not null && ShouldShow(notification, tunnel, now, windowActive)
            ? notification
            : null;
    }

    private ConnectionNotification? Decide(ServiceState state, string previous, bool sameTunnel, string? errorCode)
    {
        // The display name is only for text; comparisons use ActiveTunnel.
        string tunnel = state.ActiveTunnelDisplayName;

        switch (state.Status)
        {
            case "connected":
                // Still connected to the same tunnel: nothing new.
                if (previous == "connected" && sameTunnel)
                {
                    return null;
                }

                // A reconnect after an announced drop reads as resumed. Clearing the marker makes
                // the next failure count as a new drop.
                bool resuming = IsLost(state.ActiveTunnel);
                _lostTunnel = null;
                // Resumed uses the ConnectionLoss kind, so it follows the NotifyConnectionLoss
                // preference, not NotifyConnection.
                return resuming
                    ? new ConnectionNotification(
                        ConnectionNotificationKind.ConnectionLoss, "Notify_ResumedTitle", "Notify_ResumedMessage", tunnel)
                    : new ConnectionNotification(
                        ConnectionNotificationKind.Connection, "Notify_ConnectedTitle", "Notify_ConnectedMessage", tunnel);

            case "failed":
                // While Connected, a failure is a connection loss; it is announced once
                // and later failures of the same tunnel are not reported as new errors.
                if (previous == "connected")
                {
                    // An empty marker stands for an unknown tunnel, and IsLost matches it against
                    // any tunnel.
                    _lostTunnel = state.ActiveTunnel ?? string.Empty;
                    return new ConnectionNotification(
                        ConnectionNotificationKind.ConnectionLoss, "Notify_LostTitle", "Notify_LostMessage",
                        tunnel, errorCode);
                }

                // Each failed reconnect is another Disconnected -> Failed flip; it is
                // the same drop in progress, not a new error.
                return IsLost(state.ActiveTunnel) ? null : new ConnectionNotification(
                    ConnectionNotificationKind.Error, "Notify_ErrorTitle", "Notify_ErrorMessage", tunnel, errorCode);

            case "disconnected":
                return null;

            default:
                return null;
        }
    }

    /// <summary>A drop is announced just once even if recovery then fails.</summary>
    private string? _lostTunnel;

    /// <summary>
    /// A null tunnel also matches any recorded drop.
    /// </summary>
    private bool IsLost(string? tunnel)
        => _lostTunnel is not null && (tunnel is null || _lostTunnel.Length == 0
            || string.Equals(_lostTunnel, tunnel, StringComparison.OrdinalIgnoreCase));

    private bool ShouldShow(ConnectionNotification notification, string? tunnel, DateTimeOffset now, bool windowActive)
    {
        bool enabled = notification.Kind switch
        {
            ConnectionNotificationKind.Connection => Preferences.NotifyConnection,
            ConnectionNotificationKind.ConnectionLoss => Preferences.NotifyConnectionLoss,
            _ => Preferences.NotifyErrors,
        };

        // With the window visible the user already sees the status, so no toast is raised.
        if (!enabled || windowActive)
        {
            return false;
        }

        // The key combines message, tunnel and code, e.g.
        // "Notify_ErrorMessage|OFFICE|tunnel_failed".
        string repeatKey = string.Join('|', notification.MessageKey, tunnel?.ToUpperInvariant(), notification.ErrorCode);
        // If a toast was shown at 10:00:00, the same key is held back at 10:00:59 and shown again
        // from 10:01:00.
        if (_shownAt.TryGetValue(repeatKey, out DateTimeOffset shownAt) && now - shownAt < RepeatInterval)
        {
            return false;
        }

        // Only shown toasts restart the interval.
        _shownAt[repeatKey] = now;
        return true;
    }
}
