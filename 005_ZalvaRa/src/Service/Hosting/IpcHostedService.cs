using ZalvaRa.Platform.Ipc;
using ZalvaRa.Service.Ipc;

namespace ZalvaRa.Service.Hosting;

/// <summary>
/// Serves the dispatcher on the IPC server for as long as the service runs. The server is
/// supervised: should it end with a failure, it is started again after a short delay, so the
/// pipe is never down for good.
/// </summary>
public sealed partial class IpcHostedService(
    IIpcServer server,
    IpcRequestDispatcher dispatcher,
    TimeProvider time,
    ILogger<IpcHostedService> logger) : BackgroundService
{
    public static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await server.RunAsync(dispatcher, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                LogServerFailed(logger, exception.GetType().Name);
            }
            await Task.Delay(RestartDelay, time, stoppingToken).ConfigureAwait(false);
        }
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "The IPC server ended ({ExceptionType}); it is started again.")]
    private static partial void LogServerFailed(ILogger logger, string exceptionType);
}
