using ZalvaRa.Installer.Actions;

namespace ZalvaRa.Service.Device;

/// <summary>
/// Where a typed installation key fetches its deployment package from.
/// </summary>
public interface IInstallKeySource
{
    /// <summary>The host of the install-key endpoint; null when the build names none.</summary>
    string? Host { get; }

    /// <summary>Downloads and opens the package of the key given in its canonical spelling.</summary>
    Task<InstallKeyFetch> FetchAsync(string canonicalKey, CancellationToken cancellationToken);
}
