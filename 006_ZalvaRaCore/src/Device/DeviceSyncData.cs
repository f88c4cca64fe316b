namespace ZalvaRa.Core.Device;

/// <summary>
/// What a device sync answered: the serial the server holds, and the deployment package to
/// install when it is newer than the device's.
/// </summary>
/// <param name="Serial">The serial of the server's current configuration for the device.</param>
/// <param name="Package">The package text; <c>null</c> when the device is up to date.</param>
/// <param name="NoticeId">The server's notice of that configuration, shared by every device of the company.</param>
public sealed record DeviceSyncData(long Serial, string? Package, long NoticeId)
{
    /// <summary>The package is left out: it holds keys.</summary>
    public override string ToString() => $"DeviceSyncData {{ Serial = {Serial}, Package = {(Package is null ? "none" : "****")} }}";
}
