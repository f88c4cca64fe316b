/*
 * Drives ScmTunnelBackend against an in-memory service control manager and settable adapter
 * statistics, checking that starting a tunnel creates a named service pointing at a written active
 * file, that status reports the adapter's counters, and that stopping or a failed start removes
 * both the service and the file. Each test instance gets a fresh temporary folder whose Active
 * subfolder receives the tunnel files, and Dispose deletes that folder's parent afterwards.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Platform.Windows.Services;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Platform.Windows.Tunnel;
using ZalvaRa.Tests;
using static ZalvaRa.Tests.TestConf;

namespace ZalvaRa.Platform.Windows.Tests;

public sealed class TunnelServiceTests : IDisposable
{
    private const string Executable = "/opt/zalvara/ZalvaRa.exe";

    /// <summary>
    /// Only the temporary folder is created here; Active is a path inside it, so deleting the
    /// parent in Dispose takes Active and anything written there with it.
    /// </summary>
    private readonly string _active = Path.Combine(Directory.CreateTempSubdirectory("zalvara-win-").FullName, "Active");
    private readonly MemoryServiceControlManager _scm = new();
    private readonly FixedAdapterStatistics _statistics = new();
    private readonly ScmTunnelBackend _backend;

    public TunnelServiceTests()
    {
        // The first test expects the service name to be this profile's third value followed by the
        // tunnel name, giving ZalvaRaTunnel$office.
        var vendor = new VendorProfile("ZalvaRa Test", "ZalvaRaTest", "ZalvaRaTunnel$", "ZalvaRa.Test", "ZalvaRaTest");
        var services = new TunnelServiceManager(_scm, vendor, Executable, NullLogger<TunnelServiceManager>.Instance,
            TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(5));
        _backend = new ScmTunnelBackend(services, new NameBoundEncoder(), new PlainFileSystem(), _statistics, _active,
            NullLogger<ScmTunnelBackend>.Instance);
    }

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_active)!, recursive: true);

    /// <summary>
    /// The path the backend writes for the tunnel named office, and the one its service's command
    /// line must point at.
    /// </summary>
    private string ActiveFile => Path.Combine(_active, "office.conf.dpapi");

    [Fact]
    public async Task ConnectRunsTheTunnelServiceAndDisconnectRemovesIt()
    {
        await _backend.StartAsync(Definition(), CancellationToken.None);

        // Exactly one service must have been created; its spec carries the name, the command line
        // and the dependencies checked below.
        var spec = Assert.Single(_scm.Created).Value;
        Assert.Equal("ZalvaRaTunnel$office", spec.ServiceName);
        // Both the executable and the active file are quoted, with /service between them, so a
        // path containing spaces stays a single argument.
        Assert.Equal($"\"{Executable}\" /service \"{ActiveFile}\"", spec.BinaryPath);
        Assert.Equal(["Nsi", "TcpIp"], spec.Dependencies);
        // The file's bytes are read back as UTF-8 and need only begin with the tunnel name and a
        // newline; the rest of the encoding is not checked.
        Assert.StartsWith("office\n", Encoding.UTF8.GetString(await File.ReadAllBytesAsync(ActiveFile)), StringComparison.Ordinal);
        var handshake = DateTimeOffset.UtcNow;
        // The adapter's 10, 20 and handshake pass through into the Running status, with the
        // handshake placed ahead of the two counters.
        _statistics.Statistics = new AdapterStatistics(10, 20, handshake);
        Assert.Equal(new TunnelStatus(TunnelState.Running, handshake, 10, 20),
            await _backend.GetStatusAsync("office", CancellationToken.None));

        await _backend.StopAsync("office", CancellationToken.None);

        // Stopping deletes the service rather than leaving it stopped, and removes the active
        // file, after which the status falls back to Off.
        Assert.Empty(_scm.Services);
        Assert.False(File.Exists(ActiveFile));
        Assert.Equal(TunnelState.Off, (await _backend.GetStatusAsync("office", CancellationToken.None)).State);
    }

    [Fact]
    public async Task AServiceThatStopsWhileStartingIsReportedAndRemoved()
    {
        // A start that ends with exit code 1 makes the service stop while it is still starting.
        _scm.StartExitCode = 1;

        var failure = await Assert.ThrowsAsync<TunnelBackendException>(
            () => _backend.StartAsync(Definition(), CancellationToken.None));

        // The service's exit code surfaces as the exception's NativeErrorCode.
        Assert.Equal(1, failure.NativeErrorCode);
        // A failed start still removes the created service and its file, leaving nothing for the
        // next start to trip over.
        Assert.Empty(_scm.Services);
        Assert.False(File.Exists(ActiveFile));
    }

    [Fact]
    public async Task AServiceThatCannotStartIsReportedAndRemoved()
    {
        // ERROR_SERVICE_DISABLED
        _scm.StartError = 1058;

        await Assert.ThrowsAsync<TunnelBackendException>(() => _backend.StartAsync(Definition(), CancellationToken.None));

        // Only the file is checked here: a start error makes StartAsync throw and leaves no active
        // file behind.
        Assert.False(File.Exists(ActiveFile));
    }

    /// <summary>
    /// Each call builds a new definition named office whose bytes are TestConf's default
    /// configuration in UTF-8.
    /// </summary>
    private static TunnelDefinition Definition() => new("office", Encoding.UTF8.GetBytes(Conf()));
}
