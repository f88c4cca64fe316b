using ZalvaRa.Service.Device;

namespace ZalvaRa.Service.Hosting;

/// <summary>Runs the device link's sync loop for as long as the service runs.</summary>
public sealed partial class DeviceSyncService(DeviceLink link, ILogger<DeviceSyncService> logger) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        LogStarted(logger, link.Host ?? "-");
        return link.RunAsync(stoppingToken);
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Device sync started (management API {Host}).")]
    private static partial void LogStarted(ILogger logger, string host);
}
