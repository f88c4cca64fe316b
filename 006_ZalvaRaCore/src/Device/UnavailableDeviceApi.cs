namespace ZalvaRa.Core.Device;

/// <summary>
/// The device peer used when its persisted identity (or the key that protects
/// it) cannot be loaded. Nothing is sent to any address; every call answers
/// as unavailable.
/// </summary>
public sealed class UnavailableDeviceApi : IDeviceApi
{
    /// <summary>
    /// One completed task is shared by every call; it is already finished, so sharing it does no
    /// harm.
    /// </summary>
    private static readonly Task<DeviceApiAnswer> _unavailable =
        Task.FromResult(new DeviceApiAnswer { Status = DeviceCallStatus.Unavailable });

    /// <summary>No host.</summary>
    public string? Host => null;

    /// <inheritdoc/>
    public Task<DeviceApiAnswer> ChallengeAsync(string locator, CancellationToken cancellationToken) => _unavailable;

    /// <inheritdoc/>
    public Task<DeviceApiAnswer> ReportAsync(
        string locator, string result, string challenge, string deviceHash, string proof,
        CancellationToken cancellationToken)
        => _unavailable;

    /// <inheritdoc/>
    public Task<DeviceApiAnswer> SyncAsync(DeviceToken token, long serial, CancellationToken cancellationToken)
        => _unavailable;

    /// <inheritdoc/>
    public Task<DeviceApiAnswer> UnlinkAsync(DeviceToken token, CancellationToken cancellationToken) => _unavailable;
}
