using System.Security;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Setup;

namespace ZalvaRa.Service.Hosting;

/// <summary>
/// Keeps the "keep tunnels" rule recorded for the uninstaller in step with the policy in force,
/// so a removal run from outside the Add/Remove list, where the policy may not be readable,
/// still applies the policy's rule.
/// </summary>
public sealed partial class UninstallRuleService(
    ITunnelPolicyProvider policy,
    IUninstallRuleRecord record,
    ILogger<UninstallRuleService> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        policy.Changed += OnChanged;
        try
        {
            Fulfil(await policy.RefreshAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // The next change of the policy records the rule.
            LogRecordFailed(logger, exception.GetType().Name);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        policy.Changed -= OnChanged;
        return Task.CompletedTask;
    }

    private void OnChanged(object? sender, PolicySnapshot snapshot) => Fulfil(snapshot);

    private void Fulfil(PolicySnapshot snapshot)
    {
        // Only a policy that resolved without error and sets the rule replaces the record; the
        // record otherwise keeps what the installer wrote.
        if (snapshot.Resolved.Error is not null || snapshot.Policy.Installation.KeepTunnelsOnUninstall is not { } rule)
        {
            return;
        }
        try
        {
            if (record.Read() != rule && !record.Write(rule))
            {
                LogNoRecord(logger);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            LogRecordFailed(logger, exception.GetType().Name);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The uninstall rule has no record to be written to (installation without options).")]
    private static partial void LogNoRecord(ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The uninstall rule could not be recorded ({ExceptionType}).")]
    private static partial void LogRecordFailed(ILogger logger, string exceptionType);
}
