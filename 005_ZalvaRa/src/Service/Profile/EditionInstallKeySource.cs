using ZalvaRa.Installer.Actions;
using ZalvaRa.Service.Device;

namespace ZalvaRa.Service.Profile;

/// <summary>
/// The edition's <see cref="IInstallKeySource"/>: the same installer action that
/// enrolls the key by hand (<see cref="InstallKeyHttp"/>, B34), for the
/// edition's assembly.
///
/// It is the scheduled check's twin of <c>InstallKeyTransport</c> at the
/// Installer composition root (A28): the server endpoint comes from the same
/// place, never from a profile key (B40).
/// </summary>
public sealed class EditionInstallKeySource(System.Reflection.Assembly assembly) : IInstallKeySource
{
    /// <inheritdoc/>
    /// The host of the install-key endpoint.
    public string? Host => InstallKeyTransport.BaseAddress(assembly)?.Host;

    /// <inheritdoc/>
    public Task<InstallKeyFetch> FetchAsync(string canonicalKey, CancellationToken cancellationToken) =>
        InstallKeyHttp.FetchAsync(assembly, canonicalKey, log: null, cancellationToken);
}
