/*
 * Runs each tunnel as a Windows service. StartAsync seals the configuration with the encoder and
 * writes it to a file named after the tunnel in the active directory. It then has
 * TunnelServiceManager install and start a service pointed at that file. If install or start
 * fails, including by cancellation, the file is deleted and the exception rethrown. StopAsync
 * removes the service before deleting the file, so a running service never loses its file.
 * GetStatusAsync takes the state from the service manager and adds adapter counters only while the
 * state is Running.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Platform.Windows.Services;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Platform.Windows.Tunnel;

/// <summary>
/// Raises a tunnel as a service through the Service Control Manager.
/// </summary>
/// <remarks>
/// Start writes the encrypted file into the active directory before the service is
/// installed and started; when that fails, the file is removed again. Stop removes the
/// service first and the file after it.
/// </remarks>
public sealed partial class ScmTunnelBackend : ITunnelBackend
{
    private readonly TunnelServiceManager _services;

    private readonly ITunnelFileEncoder _encoder;

    private readonly IProtectedFileSystem _fileSystem;

    private readonly IAdapterStatisticsReader _statistics;

    /// <summary>
    /// Files here are named tunnel name plus the encoder's FileExtension, so the file for a tunnel
    /// is found from its name alone.
    /// </summary>
    private readonly string _activeDirectory;

    private readonly ILogger<ScmTunnelBackend> _logger;

    public ScmTunnelBackend(
        TunnelServiceManager services,
        ITunnelFileEncoder encoder,
        IProtectedFileSystem fileSystem,
        IAdapterStatisticsReader statistics,
        string activeDirectory,
        ILogger<ScmTunnelBackend> logger)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(statistics);
        ArgumentException.ThrowIfNullOrWhiteSpace(activeDirectory);
        _services = services;
        _encoder = encoder;
        _fileSystem = fileSystem;
        _statistics = statistics;
        _activeDirectory = activeDirectory;
        _logger = logger;
    }

    public async Task StartAsync(TunnelDefinition definition, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Resolving the path first makes an invalid name throw before the directory is created or
        // anything is encoded.
        var path = PathOf(definition.Name);

        _fileSystem.EnsureDirectory(_activeDirectory);
        var encoded = _encoder.Encode(definition.Name, definition.ConfigurationUtf8.Span);

        try
        {
            await _fileSystem.WriteAsync(path, encoded, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The sealed bytes are zeroed whether or not the write succeeded.
            CryptographicOperations.ZeroMemory(encoded);
        }

        try
        {
            // The service receives the path of the file just written, so the file must exist
            // before this call.
            await _services.InstallAndStartAsync(definition.Name, path, cancellationToken).ConfigureAwait(false);
            LogStarted(_logger, definition.Name);
        }
        catch
        {
            // Cleanup happens only for failures after the write. The original exception is
            // rethrown unchanged.
            _fileSystem.Delete(path);
            throw;
        }
    }

    public async Task StopAsync(string tunnelName, CancellationToken cancellationToken)
    {
        var path = PathOf(tunnelName);
        // If this throws, the file stays and nothing is logged. The Boolean result of Delete below
        // is ignored.
        await _services.StopAndRemoveAsync(tunnelName, cancellationToken).ConfigureAwait(false);
        _fileSystem.Delete(path);
        LogStopped(_logger, tunnelName);
    }

    public Task<TunnelStatus> GetStatusAsync(string tunnelName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var state = _services.GetState(tunnelName);

        // Non-running states report no handshake and zero byte counts without reading the adapter.
        if (state != TunnelState.Running)
        {
            return Task.FromResult(new TunnelStatus(state, null, 0, 0));
        }

        // The counters come from the adapter; they stay empty when it cannot be read.
        var statistics = _statistics.TryRead(tunnelName);
        // Example: Running with an adapter that cannot be read gives (Running, null, 0, 0).
        return Task.FromResult(new TunnelStatus(
            state,
            statistics?.LatestHandshake,
            statistics?.ReceivedBytes ?? 0,
            statistics?.SentBytes ?? 0));
    }

    /// <summary>
    /// Callers reach the filesystem only through this check, so a name that TunnelName rejects
    /// never becomes a path.
    /// </summary>
    private string PathOf(string tunnelName)
    {
        if (!TunnelName.IsValid(tunnelName))
        {
            throw new ArgumentException("The tunnel name is not valid.", nameof(tunnelName));
        }

        return Path.Combine(_activeDirectory, tunnelName + _encoder.FileExtension);
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelName} started.")]
    private static partial void LogStarted(ILogger logger, string tunnelName);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelName} stopped.")]
    private static partial void LogStopped(ILogger logger, string tunnelName);
}
