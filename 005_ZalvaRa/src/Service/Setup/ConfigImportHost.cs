/*
 * Wires the real disk, store, key, package and device seams into a ConfigImport run and returns
 * that run's exit code. Arguments are parsed first, and the process must be LocalSystem before any
 * store is built; a failure at either step is logged and returns that step's own code. The stale
 * config snapshot and any earlier import-source record are cleared up front. The prepareStore
 * callback later repairs the data folder, removes the legacy package policy and saves a fresh
 * snapshot. IsNetworkDrive answers the import's network-path question, counting UNC paths and
 * drives whose kind cannot be read as network.
 */
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Installer.Actions;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Device;
using ZalvaRa.Service.Policy;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// Composition root for the <c>--import-config</c> deferred custom action. Builds the real seams
/// (protected file system, tunnel store, policy store, installer snapshot, package installer and
/// package tunnel), hands them to the import, and returns its exit code.
/// </summary>
public static partial class ConfigImportHost
{
    /// <summary>Runs the import. Returns the process exit code.</summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        using var loggerFactory = InstallerConsole.CreateLoggerFactory();
        var logger = loggerFactory.CreateLogger("ZalvaRa.Service.Setup.ConfigImport");
        // A parse failure returns before the identity check, so a malformed command line reports
        // Usage even when not run as LocalSystem.
        if (!ConfigImport.TryParse(args, out var options))
        {
            LogUsage(logger, "/import-config", "--name", ConfigImport.Usage);
            return ConfigImport.Usage;
        }
        // The protected file system also reports the process identity, so it is built before the
        // LocalSystem check and is then shared by every store below.
        var fileSystem = new WindowsProtectedFileSystem();
        if (!fileSystem.IsLocalSystem)
        {
            LogNotLocalSystem(logger, ConfigImport.NotLocalSystem);
            return ConfigImport.NotLocalSystem;
        }

        var profile = ZalvaRa.Platform.Branding.VendorProfile.FromAssembly(typeof(ConfigImport).Assembly);
        var paths = new WindowsDataPaths(profile, null);
        var encoder = new DpapiTunnelFileEncoder();
        var tunnelStore = new DpapiTunnelStore(paths.Tunnels, encoder, fileSystem);
        using var policyStore = new FilePolicyStore(paths, fileSystem, EmbeddedKeys.LoadPolicyKeys(null));
        var snapshot = new InstallerSnapshot(paths, fileSystem, loggerFactory.CreateLogger<InstallerSnapshot>());
        // A snapshot left from before is stale; this run captures it afresh once it finishes.
        snapshot.Discard("config");
        var importSource = new ImportSourceRecord(paths, fileSystem);
        // Clears the record of an earlier import's source; recordSource passes WriteAsync to the
        // import so that a new record can be written.
        importSource.Discard();
        var generator = new ZalvaRa.Platform.Windows.Crypto.TunnelKeyPairGenerator();
        using var packageTunnels = ZalvaRa.Service.Tunnels.PackageTunnelRecord.ForEdition(fileSystem, paths.PolicyState, profile, loggerFactory.CreateLogger<ZalvaRa.Service.Tunnels.PackageTunnelRecord>());
        var packageInstaller = new PackageInstaller(tunnelStore, policyStore, generator, () => EmbeddedKeys.LoadDeploymentKeys(null), TimeProvider.System, loggerFactory.CreateLogger<PackageInstaller>(), packageTunnels);
        // The protection check ignores its path argument and judges only the read result.
        var files = new ConfigImportFiles(SourceFileReader.Read, IsNetworkDrive, (_, read) => SourceProtection.Check(read));
        var tunnelAction = new ConfigImport(
            store: tunnelStore,
            keys: generator,
            packages: packageInstaller,
            policyStore: policyStore,
            files: files,
            prepareStore: async ct =>
            {
                // Runs when the import prepares the store. The folder is checked and repaired
                // first, then the legacy package policy is removed, so the snapshot saved last is
                // taken after both changes.
                var report = new DataFolderGuard(fileSystem).Prepare(paths);
                if (report.Repaired)
                {
                    LogDataFolderRepaired(logger, report.RemovedEntries);
                }
                policyStore.RemoveLegacyPackagePolicy();
                await snapshot.SaveAsync("config", ct).ConfigureAwait(false);
            },
            logger: loggerFactory.CreateLogger<ConfigImport>(),
            recordSource: importSource.WriteAsync,
            keepInstallKey: (key, ct) => DeviceReports.KeepHandedOffKeyAsync(new ZalvaRa.Service.Profile.DpapiProfileKeyStore(fileSystem, encoder, paths.Profile), new ZalvaRa.Service.Device.DeviceStateFile(fileSystem, paths.Profile), key, ct),
            isStagedCopy: path => ImportSourceRecord.IsStagedCopy(path, ImportSourceRecord.ProfilesDirectory(), ImportSourceRecord.SystemProfileDirectory()),
            reportFailure: (key, ct) => DeviceReports.TrySendFailureAsync(DeviceApiFactory.Create(typeof(ConfigImport).Assembly, TimeProvider.System, null), key, InstallKeyTransport.Edition(typeof(ConfigImport).Assembly), new RegistryMachineIdentity(), ct),
            packageTunnels: packageTunnels);
        // The import's exit code passes through unchanged as the process exit code.
        return await tunnelAction.RunAsync(options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when the path is on a UNC server or a mapped network drive; a drive whose kind cannot be
    /// read counts as one.
    /// </summary>
    public static bool IsNetworkDrive(string path)
    {
        // Both slash forms are tested, and such paths count as network without any drive lookup.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            var root = Path.GetPathRoot(path);
            // A relative path such as a.conf has an empty root and counts as local. For
            // C:\data\a.conf the root is C:\, and only a Network drive type returns true.
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // An invalid path or an unreadable drive is reported as network, so a drive of unknown
            // kind is never taken as local.
            return true;
        }
    }

    /// <summary>
    /// The switch and name option are filled in by the caller, so the usage text follows whatever
    /// spellings it passes.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Import failed: usage (exit code {ExitCode}). Usage: {Switch} \"<file>\" [{NameOption} <name>] [--connect] [--delete-source]")]
    private static partial void LogUsage(ILogger logger, string @switch, string nameOption, int exitCode);

    [LoggerMessage(Level = LogLevel.Error, Message = "Import failed: not_local_system (exit code {ExitCode}). This mode runs as LocalSystem only (installer deferred action).")]
    private static partial void LogNotLocalSystem(ILogger logger, int exitCode);

    /// <summary>Logs that the data folder carried a rule of its own and the guard reset it.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "The data folder was not protected: ownership taken, access reset, {RemovedEntries} entries removed.")]
    private static partial void LogDataFolderRepaired(ILogger logger, int removedEntries);
}
