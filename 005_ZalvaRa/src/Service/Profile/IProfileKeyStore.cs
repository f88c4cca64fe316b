using ZalvaRa.Core.InstallKeys;

namespace ZalvaRa.Service.Profile;

/// <summary>
/// The installation key kept for the profile updates.
/// </summary>
public interface IProfileKeyStore
{
    bool Exists();

    /// <summary>The kept key, or null when none is kept or it cannot be read.</summary>
    Task<InstallKey?> LoadAsync(CancellationToken cancellationToken);

    Task SaveAsync(InstallKey key, CancellationToken cancellationToken);

    void Delete();
}
