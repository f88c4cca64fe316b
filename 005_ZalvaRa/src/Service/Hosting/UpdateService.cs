using ZalvaRa.Service.Updates;

namespace ZalvaRa.Service.Hosting;

/// <summary>
/// Runs the update coordinator's schedule: its state is loaded at start, then one round follows
/// another, each sleeping as long as the coordinator asks or until it is woken.
/// </summary>
public sealed class UpdateService(UpdateCoordinator coordinator) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await coordinator.InitializeAsync(stoppingToken).ConfigureAwait(false);
        while (!stoppingToken.IsCancellationRequested)
        {
            var delay = await coordinator.TickAsync(stoppingToken).ConfigureAwait(false);
            await coordinator.WaitAsync(delay, stoppingToken).ConfigureAwait(false);
        }
    }
}
