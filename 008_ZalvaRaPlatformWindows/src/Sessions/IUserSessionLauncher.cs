namespace ZalvaRa.Platform.Windows.Sessions;

/// <summary>
/// Starts the UI application in a specific user session.
/// </summary>
public interface IUserSessionLauncher
{
    /// <summary>
    /// Starts the UI application in the given session. Returns <see langword="null"/> on
    /// success, otherwise a reason for callers to report.
    /// </summary>
    string? TryLaunch(int sessionId, string userHash, string executable, string arguments);
}
