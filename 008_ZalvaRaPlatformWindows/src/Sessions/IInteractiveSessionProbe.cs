namespace ZalvaRa.Platform.Windows.Sessions;

/// <summary>
/// Reads whether a user is signed in to the interactive desktop.
/// </summary>
/// <remarks>
/// Separate from <see cref="IUserSessionLauncher"/>: the watcher needs the current state on
/// every poll, while launching is a rare command. Errors are soft to callers
/// (<see langword="null"/> — an unknown state, never an assumed "no session"), so nothing here
/// can escape a polling loop.
/// </remarks>
public interface IInteractiveSessionProbe
{
    /// <summary>
    /// Reads the id of the active interactive console session.
    /// Returns <see langword="null"/> when no user is signed in or the state cannot be read.
    /// </summary>
    int? ActiveUserSession();
}
