using ZalvaRa.Core.Device;

namespace ZalvaRa.Service.Profile;

/// <summary>
/// The device token the management API issued to this device, with the hash of the key it was
/// registered with.
/// </summary>
public interface IDeviceTokenStore
{
    bool Exists();

    /// <summary>The kept token, or null when none is kept or it cannot be read.</summary>
    Task<DeviceToken?> LoadAsync(CancellationToken cancellationToken);

    /// <summary>The hash of the registered key, or null when none was kept with the token.</summary>
    Task<string?> LoadKeyHashAsync(CancellationToken cancellationToken);

    Task SaveAsync(DeviceToken token, string? keyHash, CancellationToken cancellationToken);

    void Delete();
}
