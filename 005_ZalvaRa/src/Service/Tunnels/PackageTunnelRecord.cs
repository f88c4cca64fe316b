using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Windows.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZalvaRa.Service.Tunnels;

/// <summary>
/// The record of which tunnels come from a package, by identifier and display name.
/// A tunnel unknown to this record is not from a package: it is the operator who wrote it.
/// </summary>
///
/// <remarks>
/// Each write also updates <see cref="Cached"/>.
/// </remarks>
public sealed partial class PackageTunnelRecord : IDisposable
{
    public const string FileName = "package-tunnels.json";
    public const string LockPurpose = "PackageTunnels";
    public const int MaxEntries = 256;

    /// <summary>
    /// Maximum wait for the inter-process lock of a change.
    /// </summary>
    public static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A larger file is read as an empty record.
    /// </summary>
    private const int MaxBytes = 131_072;

    /// <summary>
    /// One shared instance: its Dispose does nothing, so it can be returned to any number of
    /// callers.
    /// </summary>
    private static readonly IDisposable _noLock = new NoLock();

    private readonly IProtectedFileSystem _fileSystem;
    private readonly string _folder;
    private readonly IInterProcessLock? _crossProcess;
    private readonly ILogger _logger;

    private IReadOnlyList<PackageTunnelOrigin>? _cached;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PackageTunnelRecord(
        IProtectedFileSystem fileSystem,
        string policyFolder,
        IInterProcessLock? crossProcess = null,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentException.ThrowIfNullOrWhiteSpace(policyFolder);

        _fileSystem = fileSystem;
        _folder = policyFolder;
        _crossProcess = crossProcess;
        _logger = logger ?? NullLogger.Instance;
    }

    private string FilePath => Path.Combine(_folder, FileName);

    /// <summary>
    /// The list last written or read, for a caller which cannot wait the end of a change.
    /// <c>null</c> before the first reading, or when there is no record file.
    /// </summary>
    public IReadOnlyList<PackageTunnelOrigin>? Cached => Volatile.Read(ref _cached);

    /// <summary>
    /// Creates a record guarded by an inter-process lock named after the vendor's pipe name.
    /// </summary>
    public static PackageTunnelRecord ForEdition(
        IProtectedFileSystem fileSystem,
        string policyFolder,
        VendorProfile vendor,
        ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(vendor);

        return new PackageTunnelRecord(
            fileSystem,
            policyFolder,
            crossProcess: new GlobalMutexLock(GlobalMutexLock.NameOf(vendor.PipeName, LockPurpose), LockTimeout),
            logger: logger);
    }

    /// <summary>
    /// Whether a tunnel is in the record, by its identifier and by its display name.
    /// Without a record, whether the tunnel is locked decides.
    /// </summary>
    /// <remarks>
    /// An identifier freed since and reused by someone else makes an entry of the record point at the
    /// tunnel of someone else: only the name settles that.
    /// </remarks>
    /// <param name="origins">
    /// <c>null</c> when there is no record.
    /// </param>
    public static bool IsFromPackage(IReadOnlyList<PackageTunnelOrigin>? origins, string id, string? displayName, bool isLocked)
    {
        if (origins is not null)
        {
            // Both the identifier and the display name must match; the identifier alone does not
            // settle it.
            return origins.Any(origin =>
                string.Equals(origin.Id, id, StringComparison.OrdinalIgnoreCase)
                && TunnelDisplayName.AreSame(origin.DisplayName, displayName));
        }

        // Only a missing record defers to the lock state; an empty list returns false for every
        // tunnel.
        return isLocked;
    }

    public async Task<IReadOnlyList<PackageTunnelOrigin>?> ReadAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<PackageTunnelOrigin>? origins = await ReadFileAsync(cancellationToken).ConfigureAwait(false);
        // Written even when null, so a record file removed since clears Cached.
        Volatile.Write(ref _cached, origins);

        return origins;
    }

    /// <summary>
    /// Records the tunnels of <paramref name="written"/>.
    /// Keeps the recorded entries still in the store and not written again, appends <paramref name="written"/>,
    /// then keeps only the last <see cref="MaxEntries"/>.
    /// </summary>
    /// <param name="storedIds">
    /// Identifiers of the tunnels still in the store; recorded entries for any other are dropped.
    /// </param>
    public async Task AddAsync(IReadOnlyCollection<PackageTunnelOrigin> written, IReadOnlyCollection<string> storedIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(written);
        ArgumentNullException.ThrowIfNull(storedIds);

        // The process gate is taken before the inter-process lock, and both are held across the
        // read and the write, so no change is lost between reading and writing.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Disposing releases the inter-process lock; the shared NoLock does nothing on
            // disposal.
            using (IDisposable? held = await EnterAsync(cancellationToken).ConfigureAwait(false))
            {
                // The other process holds the lock past LockTimeout: the change is dropped and the
                // cache is left untouched.
                if (held is null)
                {
                    return;
                }

                // Always read again under the locks instead of from Cached, which another process
                // may have outdated.
                IReadOnlyList<PackageTunnelOrigin>? existing = await ReadFileAsync(cancellationToken).ConfigureAwait(false);
                // A missing record file counts as empty here, so the first change creates the
                // file.
                existing ??= [];

                HashSet<string> stored = new(storedIds, StringComparer.OrdinalIgnoreCase);

                // A recorded entry survives only if its tunnel is still stored and it is not
                // written again; an identifier written again moves to the end with its new display
                // name.
                List<PackageTunnelOrigin> combined = existing
                    .Where(origin =>
                        stored.Contains(origin.Id)
                        && !written.Any(item => string.Equals(item.Id, origin.Id, StringComparison.OrdinalIgnoreCase)))
                    .Concat(written)
                    .ToList();

                // Keeps the newest entries: written items come last, so with 300 combined entries
                // the first 44 are dropped and 256 remain; under 256 nothing is skipped.
                await WriteFileAsync(combined.Skip(Math.Max(0, combined.Count - MaxEntries)).ToList(), cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveAsync(string id, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using (IDisposable? held = await EnterAsync(cancellationToken).ConfigureAwait(false))
            {
                if (held is null)
                {
                    return;
                }

                IReadOnlyList<PackageTunnelOrigin>? existing = await ReadFileAsync(cancellationToken).ConfigureAwait(false);

                // No record file: nothing to forget.
                if (existing is null)
                {
                    Volatile.Write(ref _cached, null);
                    return;
                }

                List<PackageTunnelOrigin> kept = existing
                    .Where(origin => !string.Equals(origin.Id, id, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (kept.Count != existing.Count)
                {
                    await WriteFileAsync(kept, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Nothing removed: only the cache is refreshed.
                    Volatile.Write(ref _cached, existing);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        // The gate is disposed first; a change still running when this is called may fail on its
        // release.
        _gate.Dispose();
        _crossProcess?.Dispose();
    }

    /// <remarks>
    /// Without an inter-process lock, or when it cannot be used, only the lock of this process guards the change.
    /// Returns <c>null</c> when the inter-process lock was not acquired in time.
    /// </remarks>
    private async Task<IDisposable?> EnterAsync(CancellationToken cancellationToken)
    {
        if (_crossProcess is null)
        {
            return _noLock;
        }

        try
        {
            IDisposable? acquired = await _crossProcess.TryAcquireAsync(cancellationToken).ConfigureAwait(false);

            if (acquired is null)
            {
                PackageTunnelRecord.LogLockTimeout(_logger);
            }

            // Null here means the wait timed out, and the caller skips its change.
            return acquired;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException or Win32Exception)
        {
            PackageTunnelRecord.LogLockUnavailable(_logger, exception.GetType().Name, exception.HResult);

            // Falls back to the process gate only, so a broken named lock does not block every
            // change; only a timeout skips the change.
            return _noLock;
        }
    }

    private async Task<IReadOnlyList<PackageTunnelOrigin>?> ReadFileAsync(CancellationToken cancellationToken)
    {
        byte[]? bytes;

        try
        {
            bytes = await _fileSystem.ReadAsync(FilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // An unreadable file is read as an empty record, not as a missing one, so
            // IsFromPackage does not fall back to the lock state.
            return [];
        }

        if (bytes is null)
        {
            // Only a null result means there is no record file; Cached then stays null and
            // IsFromPackage decides by the lock state.
            return null;
        }

        // Checked before parsing, so an oversized file is never deserialized.
        if (bytes.Length > MaxBytes)
        {
            return [];
        }

        try
        {
            IReadOnlyList<PackageTunnelOrigin>? origins = JsonSerializer.Deserialize(
                bytes,
                PackageTunnelJsonContext.Default.PackageTunnelDocument)?.Tunnels;

            // One invalid entry, or more than MaxEntries, discards the whole list rather than part
            // of it, so a damaged file reads as an empty record and not as no record.
            return origins is not null
                && origins.Count <= MaxEntries
                && origins.All(origin => TunnelName.IsValid(origin.Id) && TunnelDisplayName.IsValid(origin.DisplayName))
                    ? origins
                    : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private async Task WriteFileAsync(List<PackageTunnelOrigin> origins, CancellationToken cancellationToken)
    {
        // The folder may not exist before the first write.
        _fileSystem.EnsureDirectory(_folder);

        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(
            new PackageTunnelDocument { Tunnels = origins },
            PackageTunnelJsonContext.Default.PackageTunnelDocument);

        await _fileSystem.WriteAsync(FilePath, bytes, cancellationToken).ConfigureAwait(false);

        // The cache is set only after the write succeeds, so a failed write leaves the earlier
        // list in Cached.
        Volatile.Write(ref _cached, origins);
    }

    private sealed class NoLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    internal sealed record PackageTunnelDocument
    {
        public IReadOnlyList<PackageTunnelOrigin>? Tunnels { get; init; }
    }

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 8,
        WriteIndented = true)]
    [JsonSerializable(typeof(PackageTunnelDocument))]
    internal sealed partial class PackageTunnelJsonContext : JsonSerializerContext;

    [LoggerMessage(Level = LogLevel.Warning, Message = "The record of the package tunnels is changed by another process: this change is skipped.")]
    private static partial void LogLockTimeout(ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The inter-process lock of the record of the package tunnels cannot be used ({ExceptionType}, 0x{HResult:X8}): changed under the lock of this process only.")]
    private static partial void LogLockUnavailable(ILogger logger, string exceptionType, int hResult);
}
