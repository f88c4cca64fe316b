namespace ZalvaRa.Platform.Windows.Sessions;

/// <summary>
/// Per-user preference for starting the UI application at sign-in.
/// </summary>
public interface IStartupRegistration
{
    /// <summary>Indicates whether the UI application starts at user sign-in.</summary>
    bool IsEnabled();

    /// <summary>Sets whether the UI application starts at user sign-in.</summary>
    void SetEnabled(bool enabled);
}
