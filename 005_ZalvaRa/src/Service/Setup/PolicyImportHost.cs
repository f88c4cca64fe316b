/*
 * Runs the installer's policy import. It parses the arguments, refuses to continue unless the
 * process is LocalSystem, builds the file-backed policy store with the embedded policy keys, and
 * hands off to PolicyImport, whose exit code it returns. Usage and LocalSystem failures are logged
 * and returned as exit codes before any path or store is created. A "policy" snapshot is discarded
 * up front and saved again inside the preparation callback, after the data folder is prepared and
 * the legacy package policy is removed.
 */
using Microsoft.Extensions.Logging;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Policy;

namespace ZalvaRa.Service.Setup;

// Entry point for the installer's deferred policy import action; runs as LocalSystem only.
public static partial class PolicyImportHost
{
    /// <summary>Imports the rollout policy given on the command line and returns the process exit code.</summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        using var loggerFactory = InstallerConsole.CreateLoggerFactory();
        var logger = loggerFactory.CreateLogger("ZalvaRa.Service.Setup.PolicyImport");
        if (!PolicyImport.TryParse(args, out var options))
        {
            LogUsage(logger, PolicyImport.Usage);
            return PolicyImport.Usage;
        }

        var fileSystem = new WindowsProtectedFileSystem();
        // This check runs before the vendor profile, paths or store are built, so a
        // non-LocalSystem run stops without touching them.
        if (!fileSystem.IsLocalSystem)
        {
            LogNotLocalSystem(logger, ConfigImport.NotLocalSystem);
            return ConfigImport.NotLocalSystem;
        }

        var vendor = VendorProfile.FromAssembly(typeof(PolicyImport).Assembly);
        var paths = new WindowsDataPaths(vendor);
        // The store is disposed when RunAsync returns, after the awaited import has finished with
        // it.
        using var store = new FilePolicyStore(paths, fileSystem, EmbeddedKeys.LoadPolicyKeys());

        var snapshot = new InstallerSnapshot(paths, fileSystem, loggerFactory.CreateLogger<InstallerSnapshot>());
        // Any earlier "policy" snapshot is discarded before the import starts. A new one is saved
        // only when the preparation callback below runs.
        snapshot.Discard("policy");
        var operation = new PolicyImport(
            store,
            new ConfigImportFiles(SourceFileReader.Read, ConfigImportHost.IsNetworkDrive,
                (_, read) => SourceProtection.Check(read)),
            async ct =>
            {
                // The data folder is prepared first, before the store and snapshot write into it.
                new DataFolderGuard(fileSystem).Prepare(paths);
                store.RemoveLegacyPackagePolicy();
                await snapshot.SaveAsync("policy", ct).ConfigureAwait(false);
            },
            TimeProvider.System,
            loggerFactory.CreateLogger<PolicyImport>());
        return await operation.RunAsync(options, cancellationToken).ConfigureAwait(false);
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Policy import failed: usage (exit code {ExitCode}). Usage: /import-policy [--file \"<policy.json|policy.jwt>\"] [--public-key <keys>] [--require-signature] [--url <https address>]")]
    private static partial void LogUsage(ILogger logger, int exitCode);

    [LoggerMessage(Level = LogLevel.Error, Message = "Policy import failed: not_local_system (exit code {ExitCode}). This mode runs as LocalSystem only (installer deferred action).")]
    private static partial void LogNotLocalSystem(ILogger logger, int exitCode);
}
