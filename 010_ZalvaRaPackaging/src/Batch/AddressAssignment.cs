using System.Net;

namespace ZalvaRa.Packaging.Batch;

/// <summary>
/// One device's automatic address for one tunnel.
/// </summary>
/// <param name="DeviceName">The name of the device.</param>
/// <param name="Address">The address assigned to the device.</param>
/// <param name="IsKept">
/// <see langword="true"/> when the address is the device's existing assignment
/// and was kept, rather than chosen from the free space.
/// </param>
public sealed record AddressAssignment(string DeviceName, IPAddress Address, bool IsKept);
