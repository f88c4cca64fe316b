namespace ZalvaRa.Presentation.Notifications;

/// <summary>Class of a system notification about the session.</summary>
public enum ConnectionNotificationKind
{
    /// <summary>Connection was established.</summary>
    Connection,

    /// <summary>A previously established connection was lost.</summary>
    ConnectionLoss,

    /// <summary>Connection setup or an established session failed.</summary>
    Error,
}
