using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Platform.Tunnel;

/// <summary>
/// Faulted is separate from Stopped so that a failed tunnel can be told apart from one stopped on
/// purpose.
/// </summary>
public enum TunnelState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Faulted,

    // The same states under the names the service and the service control manager use for them:
    // a tunnel whose service is stopped has no device, and one still starting waits for the
    // network.
    Off = Stopped,
    NoDevice = Stopped,
    WaitNet = Starting,
    Up = Running,
    Active = Running,
    Failed = Faulted,
    Error = Faulted,
}

public interface ITunnelBackend
{
    Task StartAsync(TunnelDefinition definition, CancellationToken cancellationToken);

    /// <summary>
    /// Stop and status look a tunnel up by name, so names must be unique per backend.
    /// </summary>
    Task StopAsync(string tunnelName, CancellationToken cancellationToken);

    Task<TunnelStatus> GetStatusAsync(string tunnelName, CancellationToken cancellationToken);
}
