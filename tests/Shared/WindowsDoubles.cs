using System.ComponentModel;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32.SafeHandles;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Platform.Windows.Ipc;
using ZalvaRa.Platform.Windows.Services;
using ZalvaRa.Platform.Windows.Sessions;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Platform.Windows.Tunnel;
using ZalvaRa.Platform.Windows.Updates;

namespace ZalvaRa.Tests;

// Test doubles of the Windows seams of ZalvaRa.Platform.Windows, shared by the test projects
// through a linked <Compile Include="../Shared/WindowsDoubles.cs" />.

/// <summary>
/// The protected file system as plain files under a test folder: every entry reads as owned by
/// SYSTEM with the expected access list, unless <see cref="Entries"/> says otherwise.
/// </summary>
public sealed class PlainFileSystem : IProtectedFileSystem
{
    public const string SystemSid = "S-1-5-18";

    /// <summary>What Inspect reports for a path, in place of the default.</summary>
    public Dictionary<string, ProtectedEntry> Entries { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The paths whose access list was reset, in order.</summary>
    public List<string> Resets { get; } = [];

    public void EnsureDirectory(string path) => Directory.CreateDirectory(path);

    public IReadOnlyList<string> ListFiles(string directory, string suffix) => Directory.Exists(directory)
        ? Directory.EnumerateFiles(directory).Select(file => Path.GetFileName(file))
            .Where(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)).ToList()
        : [];

    public async Task<byte[]?> ReadAsync(string path, CancellationToken cancellationToken)
        => File.Exists(path) ? await File.ReadAllBytesAsync(path, cancellationToken) : null;

    public async Task WriteAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
    {
        // Written beside the target and moved over it, as the real one does, so a reader never sees half a file.
        var directory = Directory.CreateDirectory(Path.GetDirectoryName(path)!).FullName;
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        await File.WriteAllBytesAsync(temporary, content.ToArray(), cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    public bool Delete(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        return true;
    }

    public ProtectedEntry? Inspect(string path) => Entries.TryGetValue(path, out var entry) ? entry
        : Directory.Exists(path) ? new ProtectedEntry(true, false, SystemSid, true)
        : File.Exists(path) ? new ProtectedEntry(false, false, SystemSid, true)
        : null;

    public IReadOnlyList<string> ListEntries(string directory)
        => Directory.Exists(directory) ? Directory.GetFileSystemEntries(directory) : [];

    public void Reset(string path, bool isDirectory)
    {
        Resets.Add(path);
        // A reset leaves the entry owned by SYSTEM with the expected list.
        if (Entries.TryGetValue(path, out var entry))
        {
            Entries[path] = entry with { OwnerSid = SystemSid, HasExpectedAcl = true };
        }
    }

    public void Remove(string path)
    {
        Entries.Remove(path);
        if (Directory.Exists(path))
        {
            // A directory marked as a link is removed with what it holds here; the real file
            // system removes the link alone.
            Directory.Delete(path, recursive: true);
        }
        else
        {
            File.Delete(path);
        }
    }
}

/// <summary>Binds the content to the tunnel name the way DPAPI's description does, without encrypting it.</summary>
public sealed class NameBoundEncoder : ITunnelFileEncoder
{
    public string FileExtension => ".conf.dpapi";

    public byte[] Encode(string tunnelName, ReadOnlySpan<byte> configurationUtf8)
        => [.. Encoding.UTF8.GetBytes(tunnelName + "\n"), .. configurationUtf8];

    public byte[] Decode(string tunnelName, ReadOnlySpan<byte> fileContent)
    {
        var prefix = Encoding.UTF8.GetBytes(tunnelName + "\n");
        return fileContent.StartsWith(prefix)
            ? fileContent[prefix.Length..].ToArray()
            : throw new InvalidDataException("The tunnel file belongs to another tunnel.");
    }
}

/// <summary>A service control manager holding its services in memory; a started service runs at once.</summary>
public sealed class MemoryServiceControlManager : IServiceControlManager
{
    public Dictionary<string, TunnelServiceSpec> Created { get; } = [];

    public Dictionary<string, ServiceStatusInfo> Services { get; } = [];

    /// <summary>When set, a started service stops at once with this exit code.</summary>
    public int? StartExitCode { get; set; }

    /// <summary>When set, StartService fails with this Win32 error.</summary>
    public int? StartError { get; set; }

    public ServiceStatusInfo? Query(string serviceName) => Services.GetValueOrDefault(serviceName);

    public ServiceConfigurationInfo? QueryConfiguration(string serviceName)
        => Created.TryGetValue(serviceName, out var spec) ? new ServiceConfigurationInfo("LocalSystem", spec.BinaryPath) : null;

    public void Create(TunnelServiceSpec spec)
    {
        Created[spec.ServiceName] = spec;
        Services[spec.ServiceName] = new ServiceStatusInfo(TunnelState.Off, 0, 0);
    }

    public void StartService(string serviceName)
    {
        Require(serviceName);
        if (StartError is { } error)
        {
            throw new Win32Exception(error);
        }

        Services[serviceName] = StartExitCode is { } exitCode
            ? new ServiceStatusInfo(TunnelState.Off, 0, exitCode)
            : new ServiceStatusInfo(TunnelState.Running, 4242, 0);
    }

    public void StopService(string serviceName)
    {
        Require(serviceName);
        Services[serviceName] = new ServiceStatusInfo(TunnelState.Off, 0, 0);
    }

    public void DeleteService(string serviceName)
    {
        Require(serviceName);
        Services.Remove(serviceName);
        Created.Remove(serviceName);
    }

    private void Require(string serviceName)
    {
        if (!Services.ContainsKey(serviceName))
        {
            // ERROR_SERVICE_DOES_NOT_EXIST
            throw new Win32Exception(1060);
        }
    }
}

public sealed class FixedAdapterStatistics : IAdapterStatisticsReader
{
    public AdapterStatistics? Statistics { get; set; }

    public AdapterStatistics? TryRead(string adapterName) => Statistics;
}

/// <summary>Answers every file with <see cref="Result"/>, trusted and unsigned-free by default.</summary>
public sealed class FixedAuthenticodeVerifier : IAuthenticodeVerifier
{
    public AuthenticodeResult Result { get; set; } =
        new(AuthenticodeFailure.None, "CN=Test Publisher", null, false, false, "Publisher Test.");

    public AuthenticodeResult Verify(string path, SafeFileHandle file) => Result;
}

/// <summary>Reads every package as <see cref="Package"/>, or refuses it when that is null.</summary>
public sealed class FixedMsiInspector : IMsiInspector
{
    public MsiPackageInfo? Package { get; set; }

    public MsiPackageInfo Read(string path)
        => Package ?? throw new InvalidDataException("The file is not a Windows Installer package (error 1620).");
}

public sealed class RecordingInstallerLauncher : IInstallerLauncher
{
    public List<InstallerCommand> Launched { get; } = [];

    public int Launch(InstallerCommand command)
    {
        Launched.Add(command);
        return 1000 + Launched.Count;
    }
}

public sealed class MemoryStartupRegistration : IStartupRegistration
{
    public bool Enabled { get; set; }

    public bool IsEnabled() => Enabled;

    public void SetEnabled(bool enabled) => Enabled = enabled;
}

public sealed class FixedSessionProbe : IInteractiveSessionProbe
{
    public int? Session { get; set; }

    public int? ActiveUserSession() => Session;
}

/// <summary>Records each launch and answers <see cref="Failure"/> (null: launched).</summary>
public sealed class RecordingSessionLauncher : IUserSessionLauncher
{
    public List<(int SessionId, string UserHash, string Executable, string Arguments)> Launches { get; } = [];

    public string? Failure { get; set; }

    public string? TryLaunch(int sessionId, string userHash, string executable, string arguments)
    {
        Launches.Add((sessionId, userHash, executable, arguments));
        return Failure;
    }
}

/// <summary>
/// The service pipe in memory: each client that connects gets an <see cref="IpcSession"/>, as
/// NamedPipeIpcServer gives one to each pipe client. Needs InMemoryDuplexStream linked too.
/// </summary>
public sealed class MemoryIpcServer : IIpcServer, IIpcStreamFactory
{
    private readonly Channel<(Stream Stream, IpcPeer Peer)> _accepted = Channel.CreateUnbounded<(Stream, IpcPeer)>();

    /// <summary>Who the clients connecting through <see cref="ConnectAsync"/> are: an interactive user by default.</summary>
    public IpcPeer Peer { get; set; } = new("S-1-5-21-1-2-3-1001", 4100, false, true);

    public Task<Stream> ConnectAsync(CancellationToken cancellationToken) => Task.FromResult(Connect(Peer));

    /// <summary>Connects a client as <paramref name="peer"/>; the returned stream is its end.</summary>
    public Stream Connect(IpcPeer peer)
    {
        var (client, server) = InMemoryDuplexStream.CreatePair();
        _accepted.Writer.TryWrite((server, peer));
        return client;
    }

    public async Task RunAsync(IIpcRequestHandler handler, CancellationToken cancellationToken)
    {
        var sessions = new List<Task>();
        try
        {
            await foreach (var (stream, peer) in _accepted.Reader.ReadAllAsync(cancellationToken))
            {
                sessions.Add(ServeAsync(stream, peer, handler, cancellationToken));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }

        await Task.WhenAll(sessions);
    }

    private static async Task ServeAsync(Stream stream, IpcPeer peer, IIpcRequestHandler handler, CancellationToken cancellationToken)
    {
        await using (stream)
        {
            using var session = new IpcSession(stream, peer, NullLogger.Instance, IpcSessionTimeouts.Default, cancellationToken);
            await session.RunAsync(handler, cancellationToken);
        }
    }
}
