namespace ZalvaRa.Service.Policy;

/// <summary>The device management state in force.</summary>
public interface IDevicePolicyProvider
{
    DevicePolicy Current { get; }
}
