/*
 * Records whether the device is managed and which features are enabled, and leaves the
 * manual-tunnel decision to ManualTunnelPolicy.
 */
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Policy;

public sealed record DevicePolicy(
    bool IsManaged,
    IReadOnlyDictionary<string, bool>? EnabledFeatures)
{
    public static DevicePolicy Standalone { get; } = new(false, null);

    public bool ManualTunnelsAllowed => ManualTunnelPolicy.IsAllowed(IsManaged, EnabledFeatures);
}
