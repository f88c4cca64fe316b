/*
 * Dispatches on the command line and, in the default case, runs the machine-wide tunnel service.
 * Exactly two arguments starting with `/service` run one tunnel's service host against the active
 * data folder. Four setup modes are tested in a fixed order, and each runs to completion and
 * returns its own exit code. Otherwise the process must be LocalSystem, prepares its data folders
 * and policy keys, then registers every component as a singleton in a generic host run as a
 * Windows service. Findings gathered before logging existed are written once the host is built,
 * and the host then runs until it stops. `vendor`, `paths` and `fileSystem` are captured by the
 * factory lambdas, which run only when the container first resolves each service.
 */
using System.ComponentModel;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Device;
using ZalvaRa.Core.Diagnostics;
using ZalvaRa.Core.Updates;
using ZalvaRa.Installer.Actions;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Crypto;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Platform.Windows.Crypto;
using ZalvaRa.Platform.Windows.Ipc;
using ZalvaRa.Platform.Windows.Services;
using ZalvaRa.Platform.Windows.Sessions;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Platform.Windows.Tunnel;
using ZalvaRa.Platform.Windows.Updates;
using ZalvaRa.Service.Device;
using ZalvaRa.Service.Diagnostics;
using ZalvaRa.Service.History;
using ZalvaRa.Service.Hosting;
using ZalvaRa.Service.Ipc;
using ZalvaRa.Service.Logging;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Profile;
using ZalvaRa.Service.Security;
using ZalvaRa.Service.Setup;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Service.Updates;

// Service entry point. A tunnel service is started with `/service <name>`; the setup modes
// (policy import, config import, installer transaction, uninstall cleanup) run and exit before
// the host is built.
internal class Program
{
    /// <summary>
    /// Returns the exit code of whichever branch runs: the tunnel or setup host's own code, 3 when
    /// the process is not LocalSystem, and 0 once the host has stopped. The branches are tested top
    /// to bottom and the first match wins.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Only exactly two arguments qualify, compared case-insensitively. For example, `/SERVICE
        // Home` runs the tunnel named "Home". `/service` with no name, or with extra arguments,
        // falls through to the setup checks and then to the main service.
        if (args.Length == 2 && string.Equals(args[0], "/service", StringComparison.OrdinalIgnoreCase))
        {
            // This branch builds its own vendor profile and paths because it returns before the
            // main path creates them.
            var vendorName = VendorProfile.FromAssembly(typeof(TunnelManager).Assembly);
            var entryPaths = new WindowsDataPaths(vendorName);
            // Runs synchronously with no generic host. The tunnel name and the active data folder
            // are all it gets.
            return ZalvaRa.Platform.Windows.Services.TunnelServiceHost.Run(
                args[1], entryPaths.Active);
        }

        // The setup modes are checked in this order: policy import, config import, installer
        // transaction, uninstall cleanup. If the arguments satisfy more than one, only the first
        // runs.
        if (PolicyImport.IsRequested(args))
        {
            return await PolicyImportHost.RunAsync(args).ConfigureAwait(false);
        }

        if (ConfigImport.IsRequested(args))
        {
            return await ConfigImportHost.RunAsync(args).ConfigureAwait(false);
        }

        if (InstallerTransactionHost.IsRequested(args))
        {
            return await InstallerTransactionHost.RunAsync(args).ConfigureAwait(false);
        }

        if (UninstallCleanup.IsRequested(args))
        {
            return await UninstallCleanupHost.RunAsync(args).ConfigureAwait(false);
        }

        // These two objects are shared by the whole main path. They are also registered as
        // singletons below, so constructor-injected classes see the same instances the closures
        // use.
        var vendor = VendorProfile.FromAssembly(typeof(TunnelManager).Assembly);
        var paths = new WindowsDataPaths(vendor);
        // If the runtime cannot report the process path, startup throws before anything is
        // registered. The path is handed to TunnelServiceManager.
        var executablePath = Environment.ProcessPath ?? throw new InvalidOperationException(
            "The executable path is unknown.");

        // The service runs as LocalSystem only; anything else is refused.
        var fileSystem = new WindowsProtectedFileSystem();
        // The same file-system object that answers this check is registered below as
        // IProtectedFileSystem, so the identity is tested once per process.
        if (!fileSystem.IsLocalSystem)
        {
            await Console.Error.WriteLineAsync(
                "This executable runs as the Windows service (LocalSystem) only.").ConfigureAwait(false);
            // Exit code 3 marks this refusal, separate from the 0 returned after a normal host
            // run.
            return 3;
        }

        // Runs before any logger exists. The result keeps Repaired and RemovedEntries so the
        // repair can be reported after the host is built.
        var dataFolders = new DataFolderGuard(fileSystem).Prepare(paths);
        // Keys refused while loading come back through the out list. Each one is logged at Error
        // level once logging is available.
        var embeddedPolicyKeys = EmbeddedKeys.LoadPolicyKeys(out var rejectedPolicyKeys);
        // `using var` disposes the store when Main returns, which is after the host has stopped.
        // Because this instance is handed to AddSingleton as an object, the container does not
        // dispose it; the `using` is what does.
        using var policyStore = new FilePolicyStore(paths, fileSystem, embeddedPolicyKeys);
        // An earlier version stored the whole deployment package, private keys included: the file goes.
        var legacyPolicyRemoved = policyStore.RemoveLegacyPackagePolicy();

        // Installer snapshots older than a day are purged.
        InstallerSnapshot.PurgeStale(paths.Backup, TimeSpan.FromDays(1), DateTime.UtcNow);

        // The content root is pinned to the executable's folder. A service started by the service
        // control manager would otherwise take its working directory as the root.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        // The service name comes from the vendor profile and must match the installed service's
        // name. The Serilog sink set up next writes one file per day under paths.Logs. It also
        // rolls to a new file once a file reaches 10 × 1024 × 1024 = 10,485,760 bytes, and keeps
        // 14 files. With `writeToProviders: false`, host logs go only to Serilog.
        builder.Services.AddWindowsService(options => options.ServiceName = vendor.ServiceName);

        // Serilog owns the file sink, rolling and shutdown flushing; the host routes its logs
        // through it. Information and above is written.
        builder.Services.AddSerilog(
            (_, configuration) => configuration
                .MinimumLevel.Information()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    new SecretRedactingFormatter(),
                    Path.Combine(paths.Logs, "service-.log"),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 10 * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 14,
                    shared: false,
                    flushToDiskInterval: null),
            writeToProviders: false,
            preserveStaticLogger: false);

        // The vendor profile carries the paths and names.
        builder.Services.AddSingleton(vendor);
        builder.Services.AddSingleton(paths);
        // Registering the system clock lets injected classes share one time source, like the
        // explicit TimeProvider.System arguments passed below.
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<IProtectedFileSystem>(fileSystem);

        // Per-tunnel material is encoded with DPAPI under the service account's identity and
        // stored inside the protected data folder.
        builder.Services.AddSingleton<ITunnelFileEncoder, DpapiTunnelFileEncoder>();
        // The tunnel store is rooted at paths.Tunnels. It uses the same encoder and protected file
        // system as the other DPAPI-backed stores.
        builder.Services.AddSingleton<ILocalTunnelStore>(services => new DpapiTunnelStore(
            paths.Tunnels,
            services.GetRequiredService<ITunnelFileEncoder>(),
            services.GetRequiredService<IProtectedFileSystem>()));

        builder.Services.AddSingleton<IServiceControlManager, ScmServiceControlManager>();
        // The manager gets the current executable path and the vendor profile along with the
        // service control wrapper.
        builder.Services.AddSingleton(services => new TunnelServiceManager(
            services.GetRequiredService<IServiceControlManager>(),
            vendor,
            executablePath,
            services.GetRequiredService<ILogger<TunnelServiceManager>>()));

        // Feeds adapter counters to the tunnel backend below.
        builder.Services.AddSingleton<IAdapterStatisticsReader, NtAdapterStatisticsReader>();

        // The Service talks to the tunnel through the backend seam, never through the manager directly.
        builder.Services.AddSingleton<ITunnelBackend>(services => new ScmTunnelBackend(
            services.GetRequiredService<TunnelServiceManager>(),
            services.GetRequiredService<ITunnelFileEncoder>(),
            services.GetRequiredService<IProtectedFileSystem>(),
            services.GetRequiredService<IAdapterStatisticsReader>(),
            paths.Active,
            services.GetRequiredService<ILogger<ScmTunnelBackend>>()));

        builder.Services.AddSingleton<IKeyPairGenerator, TunnelKeyPairGenerator>();

        // Device policy comes from the standalone provider. Tunnel policy is layered on the stored
        // policy that follows.
        builder.Services.AddSingleton<IDevicePolicyProvider, StandaloneDevicePolicyProvider>();
        // This is the instance created above, so the legacy removal and later reads act on one
        // object.
        builder.Services.AddSingleton<IPolicyStore>(policyStore);
        builder.Services.AddSingleton<ITunnelPolicyProvider, TunnelPolicyProvider>();

        // The management API's server certificate trust, resolved once.
        builder.Services.AddSingleton<ApiServerTrust>(services =>
        {
            // The factory runs once, on first resolution, because the registration is a singleton.
            // Every TLS outcome it reports is written as a Warning with event id 9.
            var tlsLog = services.GetRequiredService<ILoggerFactory>().CreateLogger("ZalvaRa.Service.Tls");
            var logTls = LoggerMessage.Define<string>(
                LogLevel.Warning, new EventId(9, "ApiTls"), "API TLS: {Outcome}.");
            return ApiServerTrust.Load(typeof(TunnelManager).Assembly, outcome => logTls(tlsLog, outcome, null));
        });

        // An infinite timeout turns off HttpClient's own 100-second limit. A request is then
        // bounded only by the cancellation token its caller passes. The handler's certificate
        // check is the shared ApiServerTrust callback.
        builder.Services.AddSingleton(services =>
            new RemotePolicyFetcher(new HttpClient(RemotePolicyFetcher.CreateHandler(
                    services.GetRequiredService<ApiServerTrust>().Callback))
                { Timeout = System.Threading.Timeout.InfiniteTimeSpan }));
        builder.Services.AddSingleton<RemotePolicyRefresher>();
        // The package tunnel record lives under paths.PolicyState and is shared by
        // PackageInstaller and DeviceLink's PackageTunnelNames.
        builder.Services.AddSingleton(services => PackageTunnelRecord.ForEdition(
            fileSystem, paths.PolicyState, vendor,
            services.GetRequiredService<ILogger<PackageTunnelRecord>>()));
        // Deployment keys are not loaded at startup. The delegate reloads them each time the
        // installer calls it.
        builder.Services.AddSingleton(services => new PackageInstaller(
            services.GetRequiredService<ILocalTunnelStore>(),
            services.GetRequiredService<IPolicyStore>(),
            services.GetRequiredService<IKeyPairGenerator>(),
            () => EmbeddedKeys.LoadDeploymentKeys(),
            TimeProvider.System,
            services.GetRequiredService<ILogger<PackageInstaller>>(),
            services.GetRequiredService<PackageTunnelRecord>()));

        // This machine's log of connection sessions and managed-service events.
        builder.Services.AddSingleton(services => new SessionHistory(
            fileSystem, paths.History,
            services.GetRequiredService<ILogger<SessionHistory>>()));
        // Forwards to the SessionHistory singleton, so both registrations resolve to one object
        // and one history file set.
        builder.Services.AddSingleton<ISessionStartSource>(services =>
            services.GetRequiredService<SessionHistory>());
        // The event journal writes to the same history folder as SessionHistory and is read by the
        // broadcaster and the recorder.
        builder.Services.AddSingleton(services => new EventJournal(
            fileSystem, paths.History, TimeProvider.System,
            services.GetRequiredService<ILogger<EventJournal>>()));

        // Machine-wide settings, stored here so any session's copy of the App and the Service agree.
        // The startup registration is this family's run key under the product key.
        builder.Services.AddSingleton<IStartupRegistration>(new RunKeyStartupRegistration(
            vendor.ProductName,
            Path.Combine(AppContext.BaseDirectory, "ZalvaRa.App.exe"),
            InstallerRegistry.ProductKey(typeof(TunnelManager).Assembly, vendor)));
        // The effective settings take the device and tunnel policy into account.
        builder.Services.AddSingleton(services => new MachineSettingsService(
            fileSystem, paths.Settings, services.GetRequiredService<IStartupRegistration>(),
            services.GetRequiredService<IDevicePolicyProvider>(),
            services.GetRequiredService<ITunnelPolicyProvider>(),
            services.GetRequiredService<ILogger<MachineSettingsService>>()));

        builder.Services.AddSingleton<IInteractiveSessionProbe, ConsoleSessionProbe>();

        // Resolved through constructor injection. Most services below depend on this single
        // instance.
        builder.Services.AddSingleton<TunnelManager>();

        // Installer-owned values live under the product key: the upgrade resume record and the
        // uninstall rule.
        var cleanupProductKey = InstallerRegistry.ProductKey(typeof(TunnelManager).Assembly, vendor);
        // The key is computed the same way as the startup registration's, so the resume record and
        // uninstall rule sit under the same product key.
        builder.Services.AddSingleton<IUpgradeResumeStore>(
            new RegistryUpgradeResumeStore(cleanupProductKey));
        builder.Services.AddSingleton<IUninstallRuleRecord>(
            new RegistryUninstallRuleRecord(cleanupProductKey));
        builder.Services.AddSingleton<IUserSessionLauncher, UserSessionLauncher>();
        // The App path is the executable next to this one in the base directory, the same path the
        // run key uses.
        builder.Services.AddSingleton(services => new UpgradeResumer(
            services.GetRequiredService<IUpgradeResumeStore>(),
            services.GetRequiredService<TunnelManager>(),
            services.GetRequiredService<ITunnelPolicyProvider>(),
            services.GetRequiredService<IUserSessionLauncher>(),
            Path.Combine(AppContext.BaseDirectory, "ZalvaRa.App.exe"),
            TimeProvider.System,
            services.GetRequiredService<ILogger<UpgradeResumer>>()));

        // The update trust list and sources are embedded at build time; the verifier is the
        // platform's (Authenticode and MSI inspection).
        var updateSettings = EmbeddedUpdateSettings.Load(typeof(TunnelManager).Assembly);
        // Built eagerly before the host: the upgrade code is read once at startup, and the vendor
        // falls back to the product name when the embedded settings give none. The auto-start
        // check is a delegate, so it is evaluated each time it is called.
        var updateEnvironment = new UpdateEnvironment(
            "windows", UpdateArchitectures.Current(),
            UpdateEnvironment.VersionOf(typeof(TunnelManager).Assembly),
            updateSettings.Keys,
            InstalledProduct.ReadUpgradeCode(
                updateSettings.Vendor ?? vendor.ProductName, vendor.ProductName),
            paths.Logs,
            Environment.SystemDirectory,
            () => InstalledProduct.IsAutoStartEnabled(vendor.ProductName));
        // Update downloads use the same server-trust callback and the same infinite timeout as the
        // policy fetcher.
        builder.Services.AddSingleton(services => new UpdateHttpClient(new HttpClient(
                UpdateHttpClient.CreateHandler(
                    services.GetRequiredService<ApiServerTrust>().Callback))
            { Timeout = System.Threading.Timeout.InfiniteTimeSpan }));
        builder.Services.AddSingleton<IUpdateSource>(services =>
        {
            // With no embedded BaseUrl, updates come from ServerUpdateSource. With one, a static
            // manifest is read from that URL, with the extra hosts passed alongside it.
            return updateSettings.BaseUrl is null
                ? new ServerUpdateSource()
                : new StaticManifestUpdateSource(
                    updateSettings.BaseUrl, updateSettings.ExtraHosts,
                    services.GetRequiredService<UpdateHttpClient>());
        });
        builder.Services.AddSingleton(services =>
        {
            // Packages are stored and state is kept in paths.Updates. Verification pairs
            // Authenticode, configured with the embedded trust and the unsigned-package flag, with
            // an MSI inspection.
            return new UpdateCoordinator(
                services.GetRequiredService<IUpdateSource>(),
                services.GetRequiredService<UpdateHttpClient>(),
                new UpdatePackageStore(paths.Updates, true),
                new UpdatePackageVerifier(
                    new WindowsAuthenticodeVerifier(
                        updateSettings.Trust, updateSettings.AllowUnsignedPackages, TimeProvider.System),
                    new WindowsMsiInspector()),
                new DetachedInstallerLauncher(),
                new UpdateStateStore(fileSystem, paths.Updates),
                services.GetRequiredService<TunnelManager>(),
                services.GetRequiredService<IPolicyStore>(),
                services.GetRequiredService<ITunnelPolicyProvider>(),
                updateEnvironment,
                TimeProvider.System,
                services.GetRequiredService<ILogger<UpdateCoordinator>>());
        });

        // The device link: the key source is the build's, the token store is a DPAPI file under
        // the protected data folder.
        builder.Services.AddSingleton<IInstallKeySource>(new EditionInstallKeySource(typeof(TunnelManager).Assembly));
        // The profile key and the device token (registered below) are both DPAPI files in
        // paths.Profile, written through the shared encoder.
        builder.Services.AddSingleton<IProfileKeyStore>(services => new DpapiProfileKeyStore(
            services.GetRequiredService<IProtectedFileSystem>(),
            services.GetRequiredService<ITunnelFileEncoder>(),
            paths.Profile));
        builder.Services.AddSingleton<IDeviceApi>(services =>
        {
            // Like the API trust factory, but device API TLS outcomes are Warnings with event id 8
            // under their own category.
            var deviceLog = services.GetRequiredService<ILoggerFactory>().CreateLogger("ZalvaRa.Service.Device");
            var logTls = LoggerMessage.Define<string>(
                LogLevel.Warning, new EventId(8, "DeviceApiTls"), "Device API: {Outcome}.");
            return DeviceApiFactory.Create(
                typeof(TunnelManager).Assembly, TimeProvider.System,
                outcome => logTls(deviceLog, outcome, null));
        });
        builder.Services.AddSingleton<IDeviceTokenStore>(services => new DpapiDeviceTokenStore(
            services.GetRequiredService<IProtectedFileSystem>(),
            services.GetRequiredService<ITunnelFileEncoder>(),
            paths.Profile));
        // DeviceLink gets a new DeviceStateFile in paths.Profile. It also gets a
        // PackageTunnelNames view built from the shared package record, tunnel store and tunnel
        // policy.
        builder.Services.AddSingleton(services => new DeviceLink(
            services.GetRequiredService<IDeviceApi>(),
            services.GetRequiredService<IDeviceTokenStore>(),
            services.GetRequiredService<IProfileKeyStore>(),
            services.GetRequiredService<PackageInstaller>(),
            services.GetRequiredService<IPolicyStore>(),
            services.GetRequiredService<TunnelManager>(),
            new DeviceStateFile(services.GetRequiredService<IProtectedFileSystem>(), paths.Profile),
            InstallKeyTransport.Edition(typeof(TunnelManager).Assembly),
            new RegistryMachineIdentity(),
            TimeProvider.System,
            services.GetRequiredService<ILogger<DeviceLink>>(),
            new PackageTunnelNames(
                services.GetRequiredService<PackageTunnelRecord>(),
                services.GetRequiredService<ILocalTunnelStore>(),
                services.GetRequiredService<ITunnelPolicyProvider>())));
        // The attempt limiter keeps its state in paths.Profile under the shared clock, so that
        // state is kept in a file.
        builder.Services.AddSingleton(services => new KeyAttemptLimiter(
            services.GetRequiredService<IProtectedFileSystem>(), paths.Profile, TimeProvider.System));
        // The caller fingerprint also keeps its state in paths.Profile.
        builder.Services.AddSingleton(services => new CallerFingerprint(
            services.GetRequiredService<IProtectedFileSystem>(), paths.Profile));
        builder.Services.AddSingleton<ProfileService>();

        // The diagnostics bundle. The metadata is captured once per process: product, OS, architecture.
        var diagnosticsTemplate = new ZalvaRa.Core.Diagnostics.DiagnosticMetadata
        {
            ProductVersion = UpdateEnvironment.VersionOf(typeof(TunnelManager).Assembly).Text,
            OsVersion = Environment.OSVersion.Version.ToString(),
            Architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch
            {
                System.Runtime.InteropServices.Architecture.X86 => "x86",
                System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
                _ => "x64",
            },
        };
        // The destination is chosen anew on each call of the delegate, with no device token and
        // the embedded endpoint. The metadata template reports every architecture other than X86
        // and Arm64 as x64.
        builder.Services.AddSingleton(services => new DiagnosticsService(
            new DiagnosticsCollector(paths.Logs, paths.History),
            new EditionDiagnosticsSender(typeof(TunnelManager).Assembly),
            () => ZalvaRa.Core.Diagnostics.DiagnosticDestination.Choose(
                null, hasDeviceToken: false,
                anonymousEndpoint: ZalvaRa.Core.Diagnostics.DiagnosticUpload.ConfiguredEndpoint(
                    typeof(TunnelManager).Assembly)),
            diagnosticsTemplate,
            TimeProvider.System,
            services.GetRequiredService<ILogger<DiagnosticsService>>()));

        // The broadcaster takes the ProfileService singleton's HasKey member, plus the update
        // coordinator, device link and event journal.
        builder.Services.AddSingleton(services => new StateBroadcaster(
            services.GetRequiredService<TunnelManager>(),
            services.GetRequiredService<IDevicePolicyProvider>(),
            services.GetRequiredService<ITunnelPolicyProvider>(),
            services.GetRequiredService<ILogger<StateBroadcaster>>(),
            services.GetRequiredService<UpdateCoordinator>(),
            services.GetRequiredService<ProfileService>().HasKey,
            services.GetRequiredService<DeviceLink>(),
            services.GetRequiredService<EventJournal>()));
        // The recorder writes into the same SessionHistory and EventJournal instances that the
        // broadcaster and history source use.
        builder.Services.AddSingleton(services => new ActivityRecorder(
            services.GetRequiredService<TunnelManager>(),
            services.GetRequiredService<SessionHistory>(),
            services.GetRequiredService<EventJournal>(),
            TimeProvider.System,
            services.GetRequiredService<ILogger<ActivityRecorder>>(),
            services.GetRequiredService<MachineSettingsService>(),
            services.GetRequiredService<UpdateCoordinator>(),
            services.GetRequiredService<ITunnelPolicyProvider>()));
        builder.Services.AddSingleton<IpcRequestDispatcher>();
        builder.Services.AddSingleton<ICallerIdentityResolver, PipeCallerIdentityResolver>();

        // The pipe name comes from the vendor profile. Connections are capped in total and per
        // user with the server's default limits.
        builder.Services.AddSingleton<IIpcServer>(services => new NamedPipeIpcServer(
            vendor.PipeName,
            services.GetRequiredService<ICallerIdentityResolver>(),
            services.GetRequiredService<ILogger<NamedPipeIpcServer>>(),
            NamedPipeIpcServer.DefaultMaxConnections,
            NamedPipeIpcServer.DefaultMaxConnectionsPerUser));

        // The monitor is registered first so it stops last — the tunnels end with the service.
        builder.Services.AddHostedService<TunnelMonitorService>();

        // Auto-connect starts the configured tunnels once the Service is running.
        builder.Services.AddHostedService<AutoConnectService>();
        // Hosted services start in registration order, so the IPC server starts only after the
        // monitor and auto-connect have started.
        builder.Services.AddHostedService<IpcHostedService>();
        // Reapplies the stored managed set.
        builder.Services.AddHostedService<RemotePolicyService>();
        // The removal rules fulfilled from outside the Add/Remove list.
        builder.Services.AddHostedService<UninstallRuleService>();
        builder.Services.AddHostedService<UpdateService>();
        // Registered through a factory because DeviceSyncService takes the DeviceLink singleton
        // directly.
        builder.Services.AddHostedService(services => new DeviceSyncService(
            services.GetRequiredService<DeviceLink>(),
            services.GetRequiredService<ILogger<DeviceSyncService>>()));

        // The close signal for the applications, created once at startup. An event that already
        // exists with another owner is not used; upgrades then close the applications with the
        // Restart Manager.
        ApplicationCloseSignal? keptCloseSignal = null;
        // Set only when creation is refused for access. That case is logged after the host is
        // built, while a Win32Exception leaves both values unset and logs nothing.
        var closeSignalDenied = false;
        try
        {
            // Named after the pipe name. On success the handle is kept until Main ends.
            keptCloseSignal = ApplicationCloseSignal.Create(vendor.PipeName);
        }
        catch (Win32Exception)
        {
            // The signal is non-essential.
        }
        catch (UnauthorizedAccessException)
        {
            // An UnauthorizedAccessException is taken to mean the event is held by another owner,
            // which the Warning below reports.
            closeSignalDenied = true;
        }

        // `using` accepts a null close signal. Disposal runs inner first: the host, then the
        // signal, then the policy store when Main returns.
        using (var kept = keptCloseSignal)
        using (var host = builder.Build())
        {
            // The data folder guard ran before the host existed; its repairs are logged from here.
            if (dataFolders.Repaired)
            {
                // Reports the repair with the number of entries the guard removed, as a Warning
                // with event id 1.
                var repairLog = host.Services.GetRequiredService<ILoggerFactory>()
                    .CreateLogger("ZalvaRa.Service.DataFolders");
                var logRepaired = LoggerMessage.Define<int>(
                    LogLevel.Warning, new EventId(1, "DataFolderRepaired"),
                    "The data folder was not protected (created by another account, or a link): " +
                    "ownership taken, access reset, {RemovedEntries} entries removed.");
                logRepaired(repairLog, dataFolders.RemovedEntries, null);
            }

            if (closeSignalDenied)
            {
                // Logged once, with event id 7, when creation was refused for access.
                var closeSignalLog = host.Services.GetRequiredService<ILoggerFactory>()
                    .CreateLogger("ZalvaRa.Service.Sessions");
                var logDenied = LoggerMessage.Define(
                    LogLevel.Warning, new EventId(7, "CloseSignalSquatted"),
                    "The close event of the applications exists with an owner other than SYSTEM or the " +
                    "administrators: not used; upgrades close the applications with the Restart Manager.");
                logDenied(closeSignalLog, null);
            }

            // A built-in policy key that is also a deployment key is refused; each refusal is logged.
            foreach (var rejected in rejectedPolicyKeys)
            {
                // Writes one Error entry, event id 3, for each refused key id. With no refused
                // keys the loop writes nothing.
                var rejectedLog = host.Services.GetRequiredService<ILoggerFactory>()
                    .CreateLogger("ZalvaRa.Service.Keys");
                var logRejected = LoggerMessage.Define<string>(
                    LogLevel.Error, new EventId(3, "BuiltInPolicyKeyRejected"),
                    "The built-in policy key {KeyId} is also a deployment key of this build: refused " +
                    "(rebuild with distinct keys).");
                logRejected(rejectedLog, rejected, null);
            }

            // This one logger serves both update checks that follow.
            var updateLog = host.Services.GetRequiredService<ILoggerFactory>()
                .CreateLogger("ZalvaRa.Service.Updates");
            // This Warning is written whenever the embedded settings allow unsigned packages, so
            // such a build always identifies itself in the log.
            if (updateSettings.AllowUnsignedPackages)
            {
                var logUnsigned = LoggerMessage.Define(
                    LogLevel.Warning, new EventId(4, "UnsignedUpdatesAllowed"),
                    "DEVELOPMENT BUILD: unsigned update packages are accepted (" +
                    "ZalvaRaAllowUnsignedUpdates). Never distribute this build.");
                logUnsigned(updateLog, null);
            }

            // Any of three conditions triggers the Error: keys flagged invalid, zero keys, or
            // signing trust not configured. For example, two valid keys with no trust logs "2
            // update keys, code signing trust configured: False".
            if (updateSettings.KeysInvalid || updateSettings.Keys.Count == 0 ||
                !updateSettings.Trust.IsConfigured)
            {
                var logIncomplete = LoggerMessage.Define<int, bool>(
                    LogLevel.Error, new EventId(5, "UpdateTrustIncomplete"),
                    "Automatic updates cannot be installed by this build: {KeyCount} update keys, " +
                    "code signing trust configured: {TrustConfigured}.");
                logIncomplete(updateLog, updateSettings.Keys.Count, updateSettings.Trust.IsConfigured,
                    null);
            }

            // An Information entry with event id 2, written only if the legacy file was removed at
            // startup.
            if (legacyPolicyRemoved) {
                var logMigration = LoggerMessage.Define(
                    LogLevel.Information, new EventId(2, "LegacyPackagePolicyRemoved"),
                    "The stored deployment package of an earlier version (package.jws.dpapi) was deleted" +
                    " (it held private keys); import the package again to restore its policy.");
                logMigration(
                    host.Services.GetRequiredService<ILoggerFactory>()
                        .CreateLogger("ZalvaRa.Service.DataFolders"),
                    null);
            }

            // Completes when the host stops, for example when the service is stopped. Hosted
            // services stop in reverse registration order before this returns.
            await host.RunAsync().ConfigureAwait(false);
            // Reached only after a normal host shutdown. Disposal of the host, the close signal
            // and the policy store follows.
            return 0;
        }
    }
}
