using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Policy;
using ZalvaRa.Installer.Actions;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Windows.Services;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service;
using ZalvaRa.Service.Device;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Profile;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// The <c>/uninstall-cleanup</c> entry point of the service, run by the
/// installer before the removal of the files. It hosts the single core,
/// <see cref="UninstallCleanup"/>, with the same steps in the same order and
/// the same options; only the host is new, logging through the installer's
/// logger factory.
/// </summary>
public static partial class UninstallCleanupHost
{
    /// <summary>
    /// Returns the process exit code: 2 when the arguments do not parse, otherwise whatever the
    /// cleanup core returns.
    /// </summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        // A bad argument stops the run before any service, registry key or file is touched.
        if (!UninstallCleanup.TryParse(args, out bool purgeTunnels, out bool purgeLogs, out bool productRemoval))
        {
            await Console.Error.WriteLineAsync(
                "Usage: /uninstall-cleanup [--purge-tunnels] [--purge-logs] [--product-removal]").ConfigureAwait(false);
            return UninstallCleanup.Usage;
        }

        var vendor = VendorProfile.FromAssembly(typeof(UninstallCleanup).Assembly);
        // The process path is passed to the tunnel service manager and to the cleanup core, so the
        // run refuses to go on without it instead of continuing with a guessed path.
        string executablePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("The executable path is unknown.");

        // Disposed when the method returns, after the cleanup has finished awaiting, so every
        // logger created from it stays valid for the whole run.
        using var loggerFactory = InstallerConsole.CreateLoggerFactory();
        var scm = new ScmServiceControlManager();
        var paths = new WindowsDataPaths(vendor);
        var tunnels = new TunnelServiceManager(scm, vendor, executablePath, loggerFactory.CreateLogger<TunnelServiceManager>());
        var record = new RegistryUninstallRuleRecord(InstallerRegistry.ProductKey(typeof(UninstallCleanup).Assembly, vendor));
        ILogger logger = loggerFactory.CreateLogger(typeof(UninstallCleanupHost).FullName!);

        // The three callbacks are lambdas, so the policy read, the device unlink and the startup
        // revocation only happen when the core invokes them, in its own order.
        var cleanup = new UninstallCleanup(
            tunnels, scm, ListServiceNames, vendor, paths, executablePath,
            loggerFactory.CreateLogger<UninstallCleanup>(),
            keepTunnelsPolicy: () => InstalledKeepTunnels(
                () => ReadInstalledPolicy(paths, loggerFactory), record, logger),
            unlinkDevice: ct => DeviceReports.TryUnlinkAsync(
                DeviceApiFactory.Create(typeof(UninstallCleanup).Assembly, TimeProvider.System, null),
                new DpapiDeviceTokenStore(new WindowsProtectedFileSystem(), new DpapiTunnelFileEncoder(), paths.Profile),
                ct),
            removeStartup: () => new Platform.Windows.Sessions.RunKeyStartupRegistration(
                vendor.ProductName, Path.Combine(AppContext.BaseDirectory, "ZalvaRa.App.exe"))
                .SetEnabled(false));
        // The cancellation token reaches the core and, through the unlink callback, the device
        // request.
        return await cleanup.RunAsync(purgeTunnels, purgeLogs, productRemoval, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The "keep tunnels" option as decided by the installed policy.
    ///
    /// The policy is the same one that drives connections, loaded the same way
    /// (<see cref="FilePolicyStore"/>). If it cannot be used — it could not be
    /// read, or it resolved with an error — the rule recorded at install time
    /// applies.
    ///
    /// The removal never fails for this reason: when the record cannot be read
    /// either, the answer stays unknown and the core decides.
    /// </summary>
    public static InstallOption? InstalledKeepTunnels(
        Func<PolicySnapshot> readPolicy, IUninstallRuleRecord record, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(readPolicy);
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(logger);

        try
        {
            // Any exception outside the filtered types propagates to the caller; only the listed
            // read and decrypt failures fall through to the recorded rule.
            PolicySnapshot snapshot = readPolicy();
            // A snapshot that resolved with an error is not trusted even though it loaded, so its
            // keep-tunnels value is ignored.
            if (snapshot.Resolved.Error is null)
            {
                return snapshot.Policy.Installation.KeepTunnelsOnUninstall;
            }

            LogPolicyUnusable(logger, snapshot.Resolved.Error);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Security.Cryptography.CryptographicException)
        {
            LogPolicyUnusable(logger, error.GetType().Name);
        }

        // Reached on both failure paths of the policy read: an error in the resolution or a caught
        // exception.
        try
        {
            // A null from the record is passed on as it is; per the log message, with no rule the
            // stored tunnels are deleted.
            InstallOption? recorded = record.Read();
            LogRecordUsed(logger, recorded is not null);
            return recorded;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            // An unreadable record is reported as not found and gives the same null answer as a
            // missing one, so the removal goes on.
            LogRecordUsed(logger, false);
            return null;
        }
    }

    /// <summary>
    /// The installed policy, read from the service's policy store and
    /// refreshed through the same provider the service uses.
    /// </summary>
    private static PolicySnapshot ReadInstalledPolicy(
        WindowsDataPaths paths, ILoggerFactory loggerFactory)
    {
        using var store = new FilePolicyStore(
            paths, new WindowsProtectedFileSystem(), EmbeddedKeys.LoadPolicyKeys());
        var provider = new TunnelPolicyProvider(
            store, TimeProvider.System, loggerFactory.CreateLogger<TunnelPolicyProvider>());
        // Blocks on the refresh because the keep-tunnels callback is synchronous. The store is
        // disposed only after this call returns.
        return provider.RefreshAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    private static List<string> ListServiceNames()
    {
        // Every ServiceController returned here holds a handle, so all of them are disposed even
        // when the projection throws.
        ServiceController[] services = ServiceController.GetServices();
        try
        {
            return services.Select(service => service.ServiceName).ToList();
        }
        finally
        {
            foreach (ServiceController service in services)
            {
                service.Dispose();
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "The installed policy cannot be used ({Reason}): the rule recorded for the installer applies to the stored tunnels.")]
    private static partial void LogPolicyUnusable(ILogger logger, string reason);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Rule recorded for the installer found: {Found} (none: the stored tunnels are deleted).")]
    private static partial void LogRecordUsed(ILogger logger, bool found);
}
