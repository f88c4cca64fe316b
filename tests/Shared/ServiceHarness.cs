/*
 * Assembles the whole service in a dependency-injection container, puts platform seams in memory
 * and its data under a fresh temporary folder, and gives tests typed access to the doubles, hosted
 * services and IPC clients. Create registers the defaults, then runs the caller's configure so
 * that its registrations win, then builds the provider. Hosted services do nothing until a test
 * starts them, and ConnectAsync starts IPC on first use. The harness records started services and
 * connected clients so that DisposeAsync can close clients, stop services in reverse start order,
 * dispose the container and delete the folder. Small doubles for key generation, installer
 * records, diagnostics upload and install-key fetching sit beside it.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Device;
using ZalvaRa.Core.Diagnostics;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Updates;
using ZalvaRa.Installer.Actions;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Crypto;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Platform.Tunnel;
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
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Profile;
using ZalvaRa.Service.Setup;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Service.Updates;
using ZalvaRa.Stubs;

namespace ZalvaRa.Tests;

/// <summary>
/// The service as Program.cs joins it — the same registrations, 005's real classes — with the
/// Windows seams doubled (WindowsDoubles.cs), its data folder in a temporary folder, the management
/// API served by the stand-in, and its IPC served through IpcHostedService and 008's IpcSession to
/// IpcClients over in-memory streams. Linked into the Service, CLI and App test projects with
/// InMemoryDuplexStream.cs and WindowsDoubles.cs.
/// </summary>
public sealed class ServiceHarness : IAsyncDisposable
{
    /// <summary>An interactive user who is not an administrator.</summary>
    public static IpcPeer User { get; } = new("S-1-5-21-1-2-3-1001", 4100, false, true);

    /// <summary>An elevated interactive user.</summary>
    public static IpcPeer Administrator { get; } = new("S-1-5-21-1-2-3-500", 4200, true, true);

    /// <summary>
    /// Owns every singleton built from the registrations. It is disposed last in DisposeAsync,
    /// after the clients and hosted services that use those singletons.
    /// </summary>
    private readonly ServiceProvider _services;
    /// <summary>
    /// Hosted services in the order they were started. DisposeAsync walks this list from the end,
    /// and StopAsync removes an entry so that disposal does not stop it a second time.
    /// </summary>
    private readonly List<IHostedService> _started = [];
    /// <summary>
    /// Every client handed out by ConnectAsync. They are disposed before any hosted service stops,
    /// so each in-memory session ends from the client side first.
    /// </summary>
    private readonly List<IpcClient> _clients = [];

    /// <summary>
    /// Private, so every instance comes from Create with a newly made temporary root that
    /// DisposeAsync may delete.
    /// </summary>
    private ServiceHarness(ServiceProvider services, string root)
    {
        _services = services;
        Root = root;
    }

    /// <summary>The temporary folder holding the data folder; removed on disposal.</summary>
    public string Root { get; }

    /// <summary>
    /// Exposes the built container so tests can resolve any registration directly.
    /// </summary>
    public IServiceProvider Services => _services;

    /// <summary>
    /// The single WindowsDataPaths rooted at Root. Every s.Paths() call in Create resolves this
    /// same instance, so all stores share one data folder.
    /// </summary>
    public WindowsDataPaths Paths => Get<WindowsDataPaths>();

    public ManagementApiStandIn Api => Get<ManagementApiStandIn>();

    /// <summary>
    /// Each typed accessor casts the registered interface to its double. If configure registered a
    /// different implementation, the cast throws InvalidCastException.
    /// </summary>
    public PlainFileSystem FileSystem => (PlainFileSystem)Get<IProtectedFileSystem>();

    public MemoryServiceControlManager ServiceControl => (MemoryServiceControlManager)Get<IServiceControlManager>();

    public FixedAdapterStatistics Statistics => (FixedAdapterStatistics)Get<IAdapterStatisticsReader>();

    public MemoryStartupRegistration Startup => (MemoryStartupRegistration)Get<IStartupRegistration>();

    public FixedSessionProbe SessionProbe => (FixedSessionProbe)Get<IInteractiveSessionProbe>();

    public RecordingSessionLauncher SessionLauncher => (RecordingSessionLauncher)Get<IUserSessionLauncher>();

    public MemoryUpgradeResumeStore UpgradeResume => (MemoryUpgradeResumeStore)Get<IUpgradeResumeStore>();

    public MemoryUninstallRuleRecord UninstallRule => (MemoryUninstallRuleRecord)Get<IUninstallRuleRecord>();

    /// <summary>
    /// Resolves the MemoryIpcServer that IpcHostedService runs, which is also where ConnectAsync
    /// opens client streams.
    /// </summary>
    public MemoryIpcServer Server => (MemoryIpcServer)Get<IIpcServer>();

    /// <summary>
    /// GetRequiredService throws InvalidOperationException when nothing is registered for T, rather
    /// than returning null.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Builds the service. <paramref name="configure"/> may replace any registration (a later
    /// registration of a type wins): a TimeProvider, update keys, an install-key source...
    /// </summary>
    public static ServiceHarness Create(Action<IServiceCollection>? configure = null)
    {
        // Creates a uniquely named folder with this prefix under the system temp directory, so
        // parallel harnesses never share data.
        var root = Directory.CreateTempSubdirectory("zalvara-service-").FullName;
        var services = new ServiceCollection();
        services.AddLogging();
        // This one assembly drives the vendor profile, the product version and the edition strings
        // used below.
        var assembly = typeof(TunnelManager).Assembly;
        var vendor = VendorProfile.FromAssembly(assembly);
        services.AddSingleton(vendor);
        // Registered as a ready instance, so every factory below resolves the same paths under
        // root.
        services.AddSingleton(new WindowsDataPaths(vendor, root));
        // Default clock. A TimeProvider registered in configure wins, because GetRequiredService
        // returns the last registration of a type.
        services.AddSingleton(TimeProvider.System);
        // Used as the HttpMessageHandler of every HttpClient below. Each client is built with
        // disposeHandler false, so disposing one client leaves the shared handler alive for the
        // others.
        services.AddSingleton<ManagementApiStandIn>();

        // The Windows seams.
        services.AddSingleton<IProtectedFileSystem, PlainFileSystem>();
        services.AddSingleton<ITunnelFileEncoder, NameBoundEncoder>();
        services.AddSingleton<IServiceControlManager, MemoryServiceControlManager>();
        services.AddSingleton<IAdapterStatisticsReader, FixedAdapterStatistics>();
        services.AddSingleton<IKeyPairGenerator, CoreKeyPairGenerator>();
        services.AddSingleton<IStartupRegistration, MemoryStartupRegistration>();
        // Reports session 1 as the active user session. Tests can change Session through
        // SessionProbe.
        services.AddSingleton<IInteractiveSessionProbe>(new FixedSessionProbe { Session = 1 });
        services.AddSingleton<IUserSessionLauncher, RecordingSessionLauncher>();
        services.AddSingleton<IUpgradeResumeStore, MemoryUpgradeResumeStore>();
        services.AddSingleton<IUninstallRuleRecord, MemoryUninstallRuleRecord>();
        services.AddSingleton<IIpcServer, MemoryIpcServer>();
        services.AddSingleton<IAuthenticodeVerifier, FixedAuthenticodeVerifier>();
        services.AddSingleton<IMsiInspector, FixedMsiInspector>();
        services.AddSingleton<IInstallerLauncher, RecordingInstallerLauncher>();
        // Registered as an already built instance, so the container never constructs it.
        services.AddSingleton(new RegistryMachineIdentity());

        // The registrations of Program.cs, in its order.
        services.AddSingleton<ILocalTunnelStore>(s => new DpapiTunnelStore(
            s.Paths().Tunnels, s.GetRequiredService<ITunnelFileEncoder>(), s.GetRequiredService<IProtectedFileSystem>()));
        // The binary path points into the fresh temporary folder, where nothing here creates that
        // file. MemoryServiceControlManager only records the path and returns it from
        // QueryConfiguration.
        services.AddSingleton(s => new TunnelServiceManager(
            s.GetRequiredService<IServiceControlManager>(), vendor, Path.Combine(root, "ZalvaRa.exe"),
            s.GetRequiredService<ILogger<TunnelServiceManager>>()));
        // Uses the same encoder and file system as the tunnel store. Files one writes therefore
        // decode in the other, because NameBoundEncoder checks the tunnel-name prefix.
        services.AddSingleton<ITunnelBackend>(s => new ScmTunnelBackend(
            s.GetRequiredService<TunnelServiceManager>(), s.GetRequiredService<ITunnelFileEncoder>(),
            s.GetRequiredService<IProtectedFileSystem>(), s.GetRequiredService<IAdapterStatisticsReader>(),
            s.Paths().Active, s.GetRequiredService<ILogger<ScmTunnelBackend>>()));
        services.AddSingleton<IDevicePolicyProvider, StandaloneDevicePolicyProvider>();
        // The out value returned by LoadPolicyKeys is discarded.
        services.AddSingleton<IPolicyStore>(s => new FilePolicyStore(
            s.Paths(), s.GetRequiredService<IProtectedFileSystem>(), EmbeddedKeys.LoadPolicyKeys(out _)));
        services.AddSingleton<ITunnelPolicyProvider, TunnelPolicyProvider>();
        services.AddSingleton(s => new RemotePolicyFetcher(new HttpClient(s.GetRequiredService<ManagementApiStandIn>(), false)));
        services.AddSingleton<RemotePolicyRefresher>();
        services.AddSingleton(s => new PackageTunnelRecord(
            s.GetRequiredService<IProtectedFileSystem>(), s.Paths().PolicyState, null,
            s.GetRequiredService<ILogger<PackageTunnelRecord>>()));
        // The lambda itself is the singleton instance, not a factory. Each caller invoking it
        // loads the deployment keys again.
        services.AddSingleton<Func<IReadOnlyList<DeploymentPrivateKey>>>(() => EmbeddedKeys.LoadDeploymentKeys());
        services.AddSingleton(s => new PackageInstaller(
            s.GetRequiredService<ILocalTunnelStore>(), s.GetRequiredService<IPolicyStore>(),
            s.GetRequiredService<IKeyPairGenerator>(), s.GetRequiredService<Func<IReadOnlyList<DeploymentPrivateKey>>>(),
            s.GetRequiredService<TimeProvider>(), s.GetRequiredService<ILogger<PackageInstaller>>(),
            s.GetRequiredService<PackageTunnelRecord>()));
        services.AddSingleton(s => new SessionHistory(
            s.GetRequiredService<IProtectedFileSystem>(), s.Paths().History, s.GetRequiredService<ILogger<SessionHistory>>()));
        // Forwards to the SessionHistory singleton, so both service types resolve to one object.
        services.AddSingleton<ISessionStartSource>(s => s.GetRequiredService<SessionHistory>());
        services.AddSingleton(s => new EventJournal(
            s.GetRequiredService<IProtectedFileSystem>(), s.Paths().History, s.GetRequiredService<TimeProvider>(),
            s.GetRequiredService<ILogger<EventJournal>>()));
        services.AddSingleton(s => new MachineSettingsService(
            s.GetRequiredService<IProtectedFileSystem>(), s.Paths().Settings, s.GetRequiredService<IStartupRegistration>(),
            s.GetRequiredService<IDevicePolicyProvider>(), s.GetRequiredService<ITunnelPolicyProvider>(),
            s.GetRequiredService<ILogger<MachineSettingsService>>()));
        services.AddSingleton<TunnelManager>();
        services.AddSingleton(s => new UpgradeResumer(
            s.GetRequiredService<IUpgradeResumeStore>(), s.GetRequiredService<TunnelManager>(),
            s.GetRequiredService<ITunnelPolicyProvider>(), s.GetRequiredService<IUserSessionLauncher>(),
            Path.Combine(root, "ZalvaRa.App.exe"), s.GetRequiredService<TimeProvider>(),
            s.GetRequiredService<ILogger<UpgradeResumer>>()));

        // Fixes the platform to "windows", the architecture to the running one and the version to
        // the assembly's. The logs folder and root come from the temporary folder.
        services.AddSingleton(s => new UpdateEnvironment(
            "windows", UpdateArchitectures.Current(), UpdateEnvironment.VersionOf(assembly), [], null,
            s.Paths().Logs, root, () => false));
        services.AddSingleton(s => new UpdateHttpClient(new HttpClient(s.GetRequiredService<ManagementApiStandIn>(), false)));
        // Reads update manifests from the UpdateBaseAddress of ManagementApiStandIn through the
        // shared update HTTP client.
        services.AddSingleton<IUpdateSource>(s => new StaticManifestUpdateSource(
            s.GetRequiredService<ManagementApiStandIn>().UpdateBaseAddress, [], s.GetRequiredService<UpdateHttpClient>()));
        // The package store, verifier and state store are built inside this factory, so they
        // cannot be resolved from the container or replaced by configure.
        services.AddSingleton(s => new UpdateCoordinator(
            s.GetRequiredService<IUpdateSource>(), s.GetRequiredService<UpdateHttpClient>(),
            new UpdatePackageStore(s.Paths().Updates, false),
            new UpdatePackageVerifier(s.GetRequiredService<IAuthenticodeVerifier>(), s.GetRequiredService<IMsiInspector>()),
            s.GetRequiredService<IInstallerLauncher>(),
            new UpdateStateStore(s.GetRequiredService<IProtectedFileSystem>(), s.Paths().Updates),
            s.GetRequiredService<TunnelManager>(), s.GetRequiredService<IPolicyStore>(),
            s.GetRequiredService<ITunnelPolicyProvider>(), s.GetRequiredService<UpdateEnvironment>(),
            s.GetRequiredService<TimeProvider>(), s.GetRequiredService<ILogger<UpdateCoordinator>>()));

        // Edition source by default. A test can register StandInKeySource in configure to route
        // key fetches through ManagementApiStandIn.
        services.AddSingleton<IInstallKeySource>(new EditionInstallKeySource(assembly));
        services.AddSingleton<IProfileKeyStore>(s => new DpapiProfileKeyStore(
            s.GetRequiredService<IProtectedFileSystem>(), s.GetRequiredService<ITunnelFileEncoder>(), s.Paths().Profile));
        services.AddSingleton<IDeviceApi>(s => new DeviceApiClient(
            new HttpClient(s.GetRequiredService<ManagementApiStandIn>(), false),
            s.GetRequiredService<ManagementApiStandIn>().BaseAddress, s.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IDeviceTokenStore>(s => new DpapiDeviceTokenStore(
            s.GetRequiredService<IProtectedFileSystem>(), s.GetRequiredService<ITunnelFileEncoder>(), s.Paths().Profile));
        // DeviceStateFile and PackageTunnelNames are built inline here, so each DeviceLink gets
        // its own instances rather than container singletons.
        services.AddSingleton(s => new DeviceLink(
            s.GetRequiredService<IDeviceApi>(), s.GetRequiredService<IDeviceTokenStore>(),
            s.GetRequiredService<IProfileKeyStore>(), s.GetRequiredService<PackageInstaller>(),
            s.GetRequiredService<IPolicyStore>(), s.GetRequiredService<TunnelManager>(),
            new DeviceStateFile(s.GetRequiredService<IProtectedFileSystem>(), s.Paths().Profile),
            InstallKeyTransport.Edition(assembly), s.GetRequiredService<RegistryMachineIdentity>(),
            s.GetRequiredService<TimeProvider>(), s.GetRequiredService<ILogger<DeviceLink>>(),
            new PackageTunnelNames(s.GetRequiredService<PackageTunnelRecord>(),
                s.GetRequiredService<ILocalTunnelStore>(), s.GetRequiredService<ITunnelPolicyProvider>())));
        services.AddSingleton(s => new KeyAttemptLimiter(
            s.GetRequiredService<IProtectedFileSystem>(), s.Paths().Profile, s.GetRequiredService<TimeProvider>()));
        services.AddSingleton(s => new CallerFingerprint(s.GetRequiredService<IProtectedFileSystem>(), s.Paths().Profile));
        services.AddSingleton<ProfileService>();

        // The edition's sender by default. StandInDiagnosticsSender can replace it through
        // configure.
        services.AddSingleton<IDiagnosticsSender>(new EditionDiagnosticsSender(assembly));
        // The destination lambda runs on each use. It always passes no device token and the
        // diagnostics endpoint of ManagementApiStandIn. The metadata is fixed apart from the
        // product version.
        services.AddSingleton(s => new DiagnosticsService(
            new DiagnosticsCollector(s.Paths().Logs, s.Paths().History), s.GetRequiredService<IDiagnosticsSender>(),
            () => DiagnosticDestination.Choose(null, hasDeviceToken: false,
                anonymousEndpoint: s.GetRequiredService<ManagementApiStandIn>().DiagnosticsEndpoint),
            new DiagnosticMetadata { ProductVersion = UpdateEnvironment.VersionOf(assembly).Text, OsVersion = "10.0.26100", Architecture = "x64" },
            s.GetRequiredService<TimeProvider>(), s.GetRequiredService<ILogger<DiagnosticsService>>()));

        services.AddSingleton(s => new StateBroadcaster(
            s.GetRequiredService<TunnelManager>(), s.GetRequiredService<IDevicePolicyProvider>(),
            s.GetRequiredService<ITunnelPolicyProvider>(), s.GetRequiredService<ILogger<StateBroadcaster>>(),
            s.GetRequiredService<UpdateCoordinator>(), s.GetRequiredService<ProfileService>().HasKey,
            s.GetRequiredService<DeviceLink>(), s.GetRequiredService<EventJournal>()));
        services.AddSingleton(s => new ActivityRecorder(
            s.GetRequiredService<TunnelManager>(), s.GetRequiredService<SessionHistory>(),
            s.GetRequiredService<EventJournal>(), s.GetRequiredService<TimeProvider>(),
            s.GetRequiredService<ILogger<ActivityRecorder>>(), s.GetRequiredService<MachineSettingsService>(),
            s.GetRequiredService<UpdateCoordinator>(), s.GetRequiredService<ITunnelPolicyProvider>()));
        services.AddSingleton<IpcRequestDispatcher>();

        // These registrations only create the services. None of them starts until StartAsync<T> or
        // ConnectAsync runs.
        services.AddHostedService<TunnelMonitorService>();
        services.AddHostedService<AutoConnectService>();
        services.AddHostedService<IpcHostedService>();
        services.AddHostedService<RemotePolicyService>();
        services.AddHostedService<UninstallRuleService>();
        services.AddHostedService<UpdateService>();
        services.AddHostedService(s => new DeviceSyncService(
            s.GetRequiredService<DeviceLink>(), s.GetRequiredService<ILogger<DeviceSyncService>>()));

        // Runs after all defaults, so a single-service resolution picks the caller's registration.
        // An added IHostedService is listed alongside the defaults, though, and a second service
        // of an existing type makes Hosted<T> throw.
        configure?.Invoke(services);
        // Singletons are built lazily, on their first resolution from this provider.
        return new ServiceHarness(services.BuildServiceProvider(), root);
    }

    /// <summary>The hosted service of this type, as the host holds it.</summary>
    public T Hosted<T>() where T : IHostedService => _services.GetServices<IHostedService>().OfType<T>().Single();

    /// <summary>Starts a hosted service; the started ones are stopped, last first, on disposal.</summary>
    public async Task StartAsync<T>() where T : IHostedService
    {
        // Enumerating every IHostedService constructs all of them and their dependencies, not just
        // T. Single then throws if T is registered zero times or more than once.
        var service = Hosted<T>();
        await service.StartAsync(CancellationToken.None);
        // Recorded only after StartAsync returns, so a service whose start throws is not stopped
        // on disposal.
        _started.Add(service);
    }

    /// <summary>Stops a hosted service started with <see cref="StartAsync{T}"/>.</summary>
    public async Task StopAsync<T>() where T : IHostedService
    {
        var service = Hosted<T>();
        // Remove returns false for a service never started, and StopAsync is still called on it in
        // that case.
        _started.Remove(service);
        await service.StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// A client connected as <paramref name="peer"/> (<see cref="User"/> by default), served by
    /// IpcHostedService, which starts with the first client.
    /// </summary>
    public async Task<IpcClient> ConnectAsync(IpcPeer? peer = null)
    {
        // IPC starts lazily with the first connection. After StopAsync<IpcHostedService>, the next
        // ConnectAsync starts it again.
        if (!_started.OfType<IpcHostedService>().Any())
        {
            await StartAsync<IpcHostedService>();
        }
        // Connect queues the server end for MemoryIpcServer.RunAsync, which gives it a session.
        // The client wraps the other end, and the peer defaults to User.
        var client = IpcClient.FromStream(Server.Connect(peer ?? User));
        _clients.Add(client);
        return client;
    }

    public async ValueTask DisposeAsync()
    {
        // Clients close first, so their sessions end before the server's hosted service stops.
        foreach (var client in _clients)
        {
            await client.DisposeAsync();
        }
        // Reverse order: the last service started is the first one stopped.
        for (var index = _started.Count - 1; index >= 0; index--)
        {
            await _started[index].StopAsync(CancellationToken.None);
        }
        // Disposes the singletons the provider created, including the doubles.
        await _services.DisposeAsync();
        // Runs last, after the container has released its stores. It throws if any file under the
        // root is still open.
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>The native tunnel library's key generation, done by Core's Curve25519 code.</summary>
public sealed class CoreKeyPairGenerator : IKeyPairGenerator
{
    /// <summary>
    /// Delegates key generation and public-key derivation to Core's Curve25519 code.
    /// </summary>
    public TunnelKeyPair Generate() => Curve25519KeyGenerator.Generate();

    public TunnelKey DerivePublicKey(TunnelKey privateKey) => Curve25519KeyGenerator.DerivePublicKey(privateKey);
}

/// <summary>The installer's resume record (a registry key) in memory: taken once.</summary>
public sealed class MemoryUpgradeResumeStore : IUpgradeResumeStore
{
    /// <summary>
    /// Tests set this to a pending record before starting the service.
    /// </summary>
    public UpgradeResumeRecord? Record { get; set; }

    /// <summary>
    /// Returns the record and clears it, so a second Take returns null.
    /// </summary>
    public UpgradeResumeRecord? Take()
    {
        var record = Record;
        Record = null;
        return record;
    }
}

/// <summary>The uninstaller's rule record (a registry key) in memory; <see cref="Exists"/> false: no key to write to.</summary>
public sealed class MemoryUninstallRuleRecord : IUninstallRuleRecord
{
    /// <summary>
    /// True by default, so Write succeeds unless a test turns it off.
    /// </summary>
    public bool Exists { get; set; } = true;

    public InstallOption? Rule { get; set; }

    public InstallOption? Read() => Rule;

    /// <summary>
    /// Stores the rule only when Exists is true and returns Exists. When it is false, Rule keeps
    /// its previous value.
    /// </summary>
    public bool Write(InstallOption rule)
    {
        if (Exists)
        {
            Rule = rule;
        }
        return Exists;
    }
}

/// <summary>
/// The build's diagnostics sender with its transport pointed at the stand-in, in place of the
/// endpoint an edition sets in its assembly.
/// </summary>
public sealed class StandInDiagnosticsSender(ManagementApiStandIn api) : IDiagnosticsSender
{
    /// <summary>
    /// Builds one HttpClient per upload over the shared handler and posts the multipart content to
    /// the destination endpoint.
    /// </summary>
    public async Task<DiagnosticUploadResult> SendAsync(
        DiagnosticDestination destination, string metadataJson, byte[] archive, CancellationToken cancellationToken)
    {
        // With disposeHandler false, disposing this client leaves api usable for later calls.
        using var client = new HttpClient(api, false);
        using var content = DiagnosticUpload.CreateContent(metadataJson, archive);
        using var response = await client.PostAsync(destination.Endpoint, content, cancellationToken);
        // Passes the numeric status, the body text and the Retry-After delay. The delay is null
        // when the header is absent or carries a date instead of a delta.
        return DiagnosticUploadResult.FromResponse((int)response.StatusCode,
            await response.Content.ReadAsStringAsync(cancellationToken), response.Headers.RetryAfter?.Delta);
    }
}

/// <summary>
/// The build's install-key source with its transport pointed at the stand-in and .NET's AES-GCM in
/// place of bcrypt's.
/// </summary>
public sealed class StandInKeySource(ManagementApiStandIn api) : IInstallKeySource
{
    /// <summary>
    /// Computed once from TunnelManager's assembly, the same assembly Create uses, so both produce
    /// the same edition string.
    /// </summary>
    public static readonly string Edition = InstallKeyTransport.Edition(typeof(TunnelManager).Assembly);

    public string? Host => api.BaseAddress.Host;

    /// <summary>
    /// Builds a ConfigDownloader over api for each fetch and passes Decrypt to the fetcher for
    /// opening the response.
    /// </summary>
    public Task<InstallKeyFetch> FetchAsync(string canonicalKey, CancellationToken cancellationToken) =>
        InstallKeyFetcher.FetchAsync(
            new ConfigDownloader(api, null, api.BaseAddress, _ => [], ConfigDownloader.DefaultTimeout),
            api.BaseAddress, Edition, canonicalKey, Decrypt, cancellationToken);

    /// <summary>
    /// Decrypts AES-GCM with the given key, nonce, tag and associated data. GCM's plaintext length
    /// equals its ciphertext length. The AesGcm constructor accepts tags of 12 to 16 bytes.
    /// </summary>
    private static byte[]? Decrypt(byte[] key, byte[] iv, byte[] ciphertext, byte[] tag, byte[] associatedData)
    {
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var gcm = new AesGcm(key, tag.Length);
            gcm.Decrypt(iv, ciphertext, tag, plaintext, associatedData);
            return plaintext;
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }
    }
}

/// <summary>
/// Shorthand for resolving WindowsDataPaths inside the registration factories of Create.
/// </summary>
internal static class ServiceHarnessExtensions
{
    public static WindowsDataPaths Paths(this IServiceProvider services) => services.GetRequiredService<WindowsDataPaths>();
}
