/*
 * Manages one Windows service per tunnel through IServiceControlManager. Control-manager failures
 * become TunnelBackendException, with the Win32 error code logged. State changes are awaited by
 * polling Query at a fixed interval until a predicate holds, the service disappears or a deadline
 * passes. Starting first removes any service with the same name. A failed start tries to stop and
 * delete the service it created before throwing.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Tunnel;

namespace ZalvaRa.Platform.Windows.Services;

public sealed partial class TunnelServiceManager
{
    private readonly IServiceControlManager _scm;
    private readonly VendorProfile _vendor;
    private readonly string _executablePath;
    private readonly ILogger<TunnelServiceManager> _logger;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _transitionTimeout;

    public TunnelServiceManager(
        IServiceControlManager scm,
        VendorProfile vendor,
        string executablePath,
        ILogger<TunnelServiceManager> logger,
        TimeSpan? pollInterval = null,
        TimeSpan? transitionTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(scm);
        ArgumentNullException.ThrowIfNull(vendor);
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        _scm = scm;
        _vendor = vendor;
        _executablePath = executablePath;
        _logger = logger;
        // With no arguments, polling happens every 250 ms and each start or stop wait gives up
        // after 30 seconds.
        _pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(250);
        _transitionTimeout = transitionTimeout ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Throws ArgumentException from TunnelServiceSpec.Create for a bad name or path before the
    /// control manager is touched.
    /// </summary>
    public async Task InstallAndStartAsync(
        string tunnelName,
        string configurationPath,
        CancellationToken cancellationToken)
    {
        var spec = TunnelServiceSpec.Create(_vendor, tunnelName, _executablePath, configurationPath);

        // A previous instance may still be installed with the same name; it is removed first.
        if (_scm.Query(spec.ServiceName) is not null)
        {
            await StopAndRemoveAsync(tunnelName, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            // If Create succeeds but StartService throws, TryDelete removes the created service,
            // so no half-installed entry stays behind.
            _scm.Create(spec);
            _scm.StartService(spec.ServiceName);
        }
        catch (Win32Exception exception)
        {
            LogScmFailed(_logger, spec.ServiceName, exception.NativeErrorCode);
            TryDelete(spec.ServiceName);
            throw new TunnelBackendException(
                "The tunnel service could not be started.",
                exception);
        }

        // Off also ends the wait, so a service that exits during startup is reported at once
        // rather than after the full timeout.
        var status = await WaitForAsync(
            spec.ServiceName,
            state => state is TunnelState.Running or TunnelState.Off,
            cancellationToken).ConfigureAwait(false);

        // A null status means the service vanished, and a status still pending at the deadline
        // also counts as failure. The exit code is 0 when no status is left.
        if (status is null || status.State != TunnelState.Running)
        {
            var exitCode = status?.ExitCode ?? 0;
            LogStartFailed(_logger, spec.ServiceName, exitCode);
            TryDelete(spec.ServiceName);
            throw new TunnelBackendException(
                "The tunnel service stopped while starting.",
                exitCode);
        }
    }

    /// <summary>
    /// Returns without error when no service with the derived name is installed.
    /// </summary>
    public async Task StopAndRemoveAsync(string tunnelName, CancellationToken cancellationToken)
    {
        var serviceName = TunnelServiceSpec.ServiceNameOf(_vendor, tunnelName);

        var status = _scm.Query(serviceName);
        if (status is null)
        {
            return;
        }

        try
        {
            if (status.State != TunnelState.Off)
            {
                _scm.StopService(serviceName);
                status = await WaitForAsync(
                    serviceName,
                    state => state == TunnelState.Off,
                    cancellationToken).ConfigureAwait(false);

                // Only a status that is still present and not Off counts as a timeout; a vanished
                // service does not.
                if (status is not null && status.State != TunnelState.Off)
                {
                    throw new TunnelBackendException("The tunnel service did not stop in time.");
                }
            }

            _scm.DeleteService(serviceName);
        }
        catch (Win32Exception exception)
        {
            LogScmFailed(_logger, serviceName, exception.NativeErrorCode);
            throw new TunnelBackendException(
                "The tunnel service could not be stopped.",
                exception);
        }

        // The predicate never holds, so this polls until Query returns null or 5 seconds pass, and
        // the result is ignored. InstallAndStartAsync calls Create right after this returns.
        await WaitForAsync(
            serviceName,
            _ => false,
            cancellationToken,
            timeout: TimeSpan.FromSeconds(5)).ConfigureAwait(false);
    }

    /// <summary>
    /// A service that is not installed reads as Off, and a control-manager error reads as Failed
    /// instead of throwing.
    /// </summary>
    public TunnelState GetState(string tunnelName)
    {
        var serviceName = TunnelServiceSpec.ServiceNameOf(_vendor, tunnelName);
        try
        {
            return _scm.Query(serviceName)?.State ?? TunnelState.Off;
        }
        catch (Win32Exception exception)
        {
            LogScmFailed(_logger, serviceName, exception.NativeErrorCode);
            return TunnelState.Failed;
        }
    }
    /// <summary>
    /// Returns the last queried status, or null once the service is gone. The deadline is checked
    /// after each query, so at least one query runs. Cancellation throws from Task.Delay.
    /// </summary>
    private async Task<ServiceStatusInfo?> WaitForAsync(
        string serviceName,
        Func<TunnelState, bool> predicate,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        var deadline = DateTimeOffset.UtcNow + (timeout ?? _transitionTimeout);
        while (true)
        {
            var current = _scm.Query(serviceName);
            if (current is null || predicate(current.State) || DateTimeOffset.UtcNow >= deadline)
            {
                return current;
            }

            await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Logs and swallows Win32 errors. If StopService throws, DeleteService is not attempted.
    /// </summary>
    private void TryDelete(string serviceName)
    {
        try
        {
            _scm.StopService(serviceName);
            _scm.DeleteService(serviceName);
        }
        catch (Win32Exception exception)
        {
            LogScmFailed(_logger, serviceName, exception.NativeErrorCode);
        }
    }

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Service control manager call failed for {ServiceName} with Win32 error {Error}.")]
    private static partial void LogScmFailed(ILogger logger, string serviceName, int error);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Tunnel service {ServiceName} stopped while starting (exit code {ExitCode}).")]
    private static partial void LogStartFailed(ILogger logger, string serviceName, int exitCode);
}
