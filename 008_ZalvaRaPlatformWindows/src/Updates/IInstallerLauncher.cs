namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// Starts the installer described by an <see cref="InstallerCommand"/>. The seam lets the
/// update flow be exercised without elevation.
/// </summary>
public interface IInstallerLauncher
{
    /// <summary>
    /// Starts the installer and returns its exit code once the process has ended.
    /// </summary>
    int Launch(InstallerCommand command);
}
