/*
 * Stores policy data as files: a local policy (signed or plain), a trust document, a remote token
 * and a state record. Every read goes through a size-capped reader. A missing file becomes null,
 * and any other read failure becomes InvalidDataException. JSON parse errors are wrapped the same
 * way. Trust settings combine the keys from the trust file with built-in keys. State updates are
 * read-modify-write steps done under a single-entry semaphore. Stamp builds a string from each
 * file's write time and length.
 */
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ZalvaRa.Core.Policy;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Policy;

public sealed class FilePolicyStore : IPolicyStore, IDisposable
{
    /// <summary>
    /// Byte cap passed to every read in this class: 16 * 1024 = 16384 bytes.
    /// </summary>
    private const int MaxStateBytes = 16 * 1024;
    private readonly WindowsDataPaths _paths;
    private readonly IProtectedFileSystem _fileSystem;
    private readonly IReadOnlyList<PolicyTrustKey> _builtInKeys;
    /// <summary>
    /// Serializes UpdateStateAsync so that two concurrent updates cannot read the same old state
    /// and then overwrite each other's change.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);

    public FilePolicyStore(
        WindowsDataPaths paths,
        IProtectedFileSystem fileSystem,
        IReadOnlyList<PolicyTrustKey>? builtInKeys = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(fileSystem);
        _paths = paths;
        _fileSystem = fileSystem;
        // A null key list becomes an empty one, so ReadTrust's count check and merge need no null
        // handling.
        _builtInKeys = builtInKeys ?? [];
    }

    /// <summary>
    /// Lives in the PolicyState directory and is only ever deleted here, never read or written.
    /// </summary>
    private string LegacyPackageFile => Path.Combine(_paths.PolicyState, "package.jws.dpapi");
    private string TrustFile => Path.Combine(_paths.PolicyState, "trust.json");
    private string RemoteFile => Path.Combine(_paths.PolicyState, "remote.jwt");
    private string StateFile => Path.Combine(_paths.PolicyState, "state.json");

    /// <summary>
    /// Each of the five paths adds one segment. For example, an existing file with ticks 100 and
    /// length 20 adds "100:20;", and a missing file adds "-;".
    /// </summary>
    public string Stamp()
    {
        StringBuilder value = new();
        foreach (string path in
                 new[] { _paths.SignedPolicyFile, _paths.PlainPolicyFile, TrustFile, RemoteFile, StateFile })
        {
            FileInfo info = new(path);
            value.Append(info.Exists
                ? string.Create(
                    CultureInfo.InvariantCulture,
                    $"{info.LastWriteTimeUtc.Ticks}:{info.Length};")
                : "-;");
        }

        return value.ToString();
    }

    /// <summary>
    /// I/O and access errors count as "not removed", and other exceptions propagate. On success the
    /// result is whatever Delete reports.
    /// </summary>
    public bool RemoveLegacyPackagePolicy()
    {
        try
        {
            return _fileSystem.Delete(LegacyPackageFile);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The signed file wins. The plain file is read only when the signed one is missing. A signed
    /// file that exists but fails to read throws instead of falling back.
    /// </summary>
    public byte[]? ReadLocal() =>
        Read(_paths.SignedPolicyFile, MaxStateBytes) ?? Read(_paths.PlainPolicyFile, MaxStateBytes);

    public IReadOnlyList<PolicyTrustKey> BuiltInKeys => _builtInKeys;

    /// <summary>
    /// Unlike ReadTrust, this returns the raw document without parsing keys or adding built-in
    /// keys. A missing file gives null.
    /// </summary>
    public PolicyTrustDocument? ReadTrustDocument()
    {
        byte[]? bytes = Read(TrustFile, MaxStateBytes);
        if (bytes is null) return null;

        try
        {
            return JsonSerializer.Deserialize(bytes, PolicyStoreJsonContext.Default.PolicyTrustDocument)
                   ?? throw new InvalidDataException("The policy trust file is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The policy trust file is corrupt.", exception);
        }
    }

    public PolicyTrustSettings ReadTrust()
    {
        byte[]? bytes = Read(TrustFile, MaxStateBytes);
        if (bytes is null)
        {
            // With no trust file, only the built-in keys apply, with no required signature and no
            // policy address.
            return _builtInKeys.Count == 0
                ? PolicyTrustSettings.None
                : new PolicyTrustSettings(_builtInKeys, false, null);
        }

        PolicyTrustDocument document;
        PolicyTrustSettings settings;
        try
        {
            document = JsonSerializer.Deserialize(
                           bytes,
                           PolicyStoreJsonContext.Default.PolicyTrustDocument)
                       ?? throw new InvalidDataException("The policy trust file is empty.");
            // ToSettings throws InvalidDataException itself, which is not a JsonException, so it
            // passes through unwrapped.
            settings = ToSettings(document);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The policy trust file is corrupt.", exception);
        }

        List<PolicyTrustKey> keys = settings.Keys.ToList();
        // File keys come first, and a built-in key is added only if no file key has the same
        // KeyId. Example: file keys A, B and built-in keys B, C give A, B (from the file), C.
        keys.AddRange(_builtInKeys.Where(key => !keys.Any(existing => existing.KeyId == key.KeyId)));
        return settings with { Keys = keys };
    }

    public string? ReadRemoteToken()
    {
        try
        {
            // Here a read failure, like a missing file, gives null instead of throwing. The bytes
            // are decoded as ASCII.
            byte[]? bytes = Read(RemoteFile, MaxStateBytes);
            return bytes is null ? null : Encoding.ASCII.GetString(bytes);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    public PolicyStateRecord ReadState()
    {
        byte[]? bytes = Read(StateFile, MaxStateBytes);
        // A missing state file yields a record whose properties are all null.
        if (bytes is null) return new PolicyStateRecord();
        try
        {
            return JsonSerializer.Deserialize(bytes, PolicyStoreJsonContext.Default.PolicyStateRecord)
                   ?? throw new InvalidDataException("The policy state file is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The policy state file is corrupt.", exception);
        }
    }

    public async Task<PolicyStateRecord> UpdateStateAsync(
        Func<PolicyStateRecord, PolicyStateRecord> update,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        // If the wait is cancelled it throws before the try, so no Release is made for a lock that
        // was never taken.
        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The callback sees the current on-disk state. If reading, the callback or the write
            // throws, the lock is still released and nothing is returned. The return value is
            // exactly what was written.
            PolicyStateRecord updated = update(ReadState());
            await WriteAsync(
                    StateFile,
                    JsonSerializer.SerializeToUtf8Bytes(
                        updated,
                        PolicyStoreJsonContext.Default.PolicyStateRecord),
                    cancellationToken)
                .ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _stateLock.Release();
        }
    }

    public Task WriteRemoteTokenAsync(string token, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        return WriteAsync(RemoteFile, Encoding.ASCII.GetBytes(token), cancellationToken);
    }

    public Task WriteTrustAsync(PolicyTrustDocument trust, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(trust);
        return WriteAsync(
            TrustFile,
            JsonSerializer.SerializeToUtf8Bytes(trust, PolicyStoreJsonContext.Default.PolicyTrustDocument),
            cancellationToken);
    }

    /// <summary>
    /// Writes one variant and then deletes the other, so ReadLocal's preference for the signed file
    /// cannot pick up a stale copy. If the write throws, the delete is skipped and the old file
    /// stays.
    /// </summary>
    public async Task WriteLocalAsync(byte[] content, bool isSigned, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        _fileSystem.EnsureDirectory(_paths.Root);
        await _fileSystem.WriteAsync(
                isSigned ? _paths.SignedPolicyFile : _paths.PlainPolicyFile,
                content,
                cancellationToken)
            .ConfigureAwait(false);
        _fileSystem.Delete(isSigned ? _paths.PlainPolicyFile : _paths.SignedPolicyFile);
    }

    /// <summary>
    /// Works synchronously and returns an already completed task.
    /// </summary>
    public Task DeleteLocalAsync(CancellationToken cancellationToken)
    {
        _fileSystem.Delete(_paths.SignedPolicyFile);
        _fileSystem.Delete(_paths.PlainPolicyFile);
        return Task.CompletedTask;
    }

    public void Dispose() => _stateLock.Dispose();

    /// <summary>
    /// A single key that fails to parse rejects the whole document. A null PolicyUrl gives a null
    /// address, and a non-null one must pass PolicyUrl.TryParse.
    /// </summary>
    public static PolicyTrustSettings ToSettings(PolicyTrustDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        List<PolicyTrustKey> keys = [];
        foreach (string value in document.Keys)
        {
            if (!PolicyTrustKey.TryParse(value, out PolicyTrustKey key))
                throw new InvalidDataException("A trusted policy key is not a P-256 public key.");
            keys.Add(key);
        }

        Uri? url = null;
        if (document.PolicyUrl is not null &&
            !PolicyUrl.TryParse(document.PolicyUrl, out url))
            throw new InvalidDataException("The policy address is not a valid HTTPS address.");
        return new PolicyTrustSettings(keys, document.RequireSignature, url);
    }

    private static byte[]? Read(string path, int maxLength)
    {
        SourceFileReadResult read = SourceFileReader.Read(path, maxLength);
        // Only the "source_not_found" code maps to null. Any other failure throws with the file
        // name and the reader's error code.
        if (!read.Succeeded && read.Error == "source_not_found") return null;
        if (!read.Succeeded)
            throw new InvalidDataException(
                $"The policy file {Path.GetFileName(path)} cannot be read safely ({read.Error}).");
        return read.Content;
    }

    private async Task WriteAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        _fileSystem.EnsureDirectory(_paths.Root);
        // Also creates the file's own parent directory, such as PolicyState, which may lie below
        // Root.
        _fileSystem.EnsureDirectory(Path.GetDirectoryName(path)!);
        await _fileSystem.WriteAsync(path, content, cancellationToken).ConfigureAwait(false);
    }
}
