namespace ZalvaRa.Service.Policy;

/// <summary>
/// Provides <see cref="DevicePolicy.Standalone"/> on an installation that has no
/// managed-device state.
/// </summary>
public sealed class StandaloneDevicePolicyProvider : IDevicePolicyProvider
{
    /// <summary>
    /// Never null, and the same value for the life of the process, because an installation without
    /// managed-device state has nothing to re-read.
    /// </summary>
    public DevicePolicy Current => DevicePolicy.Standalone;
}
