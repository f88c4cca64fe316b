namespace ZalvaRa.Platform.Windows.Services;

/// <summary>Queries and manages the tunnel services registered with the service control manager.</summary>
public interface IServiceControlManager
{
    /// <summary>Reads the current state of a service; <see langword="null"/> when it is not installed.</summary>
    ServiceStatusInfo? Query(string serviceName);

    /// <summary>Reads the configuration of a service; <see langword="null"/> when it is not installed.</summary>
    ServiceConfigurationInfo? QueryConfiguration(string serviceName);

    /// <summary>Registers a tunnel service.</summary>
    void Create(TunnelServiceSpec spec);

    /// <summary>Starts a service.</summary>
    void StartService(string serviceName);

    /// <summary>Stops a service.</summary>
    void StopService(string serviceName);

    /// <summary>Removes a service.</summary>
    void DeleteService(string serviceName);
}
