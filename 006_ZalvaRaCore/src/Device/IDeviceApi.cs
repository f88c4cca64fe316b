namespace ZalvaRa.Core.Device;

/// <summary>
/// Succeeded is the default value. The others separate network, rate limit and server refusal so
/// the caller can act on each differently.
/// </summary>
public enum DeviceCallStatus
{
    Succeeded,
    Network,
    RateLimited,
    Refused,
    Unauthorized,
    Unavailable,
}

/// <summary>
/// The server's device endpoints, reduced to the outcomes their caller acts on.
/// </summary>
public interface IDeviceApi
{
    string Host { get; }

    Task<DeviceApiAnswer> ChallengeAsync(string locator, CancellationToken cancellationToken);

    /// <summary>
    /// <paramref name="result"/> is the server's own word, wire casing included.
    /// </summary>
    Task<DeviceApiAnswer> ReportAsync(
        string locator,
        string result,
        string challenge,
        string deviceHash,
        string proof,
        CancellationToken cancellationToken);

    /// <summary>
    /// The serial is sent alongside the device token, so the server answers relative to what the
    /// device already holds.
    /// </summary>
    Task<DeviceApiAnswer> SyncAsync(DeviceToken token, long serial, CancellationToken cancellationToken);

    Task<DeviceApiAnswer> UnlinkAsync(DeviceToken token, CancellationToken cancellationToken);
}
