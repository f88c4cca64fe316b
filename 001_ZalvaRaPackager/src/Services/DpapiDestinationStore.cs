using System.Security.AccessControl;
using ZalvaRa.Packaging.Publishing;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// Destinations and per-destination keys on disk. The list carries no secrets - it is plain JSON - so it lives
/// directly in the packager folder. Each key is DPAPI-protected under its own id and sits next to the list.
/// </summary>
internal sealed class DpapiDestinationStore : IDestinationStore, IDisposable
{
    /// <summary>
    /// The name doubles as the watcher's filter, so renaming the list file also changes which
    /// events raise Changed.
    /// </summary>
    private const string ListFile = "destinations.json";
    private const string LockFile = "destinations.lock";
    private const string VersionOneCopy = "destinations.v1.json";
    private const string KeySuffix = ".key.dpapi";
    private const string StagedSuffix = ".new";

    // The size bound is checked before the read, so an oversized key file is never loaded into memory.
    private const int MaxKeyFileBytes = 262144;
    /// <summary>
    /// Shared by the lock wait and the list replace, so one write can wait up to about twice this
    /// long before failing.
    /// </summary>
    private static readonly TimeSpan _lockTimeout = TimeSpan.FromSeconds(5);

    private readonly string _folder;
    private readonly Lock _watcherLock = new();
    private FileSystemWatcher? _watcher;
    private EventHandler? _changed;

    public DpapiDestinationStore(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = folder;
    }

    public event EventHandler? Changed
    {
        add
        {
            lock (_watcherLock)
            {
                _changed += value;
                // Subscribing starts the watcher; removing the last handler leaves it running
                // until Dispose.
                StartWatching();
            }
        }
        remove
        {
            lock (_watcherLock)
            {
                _changed -= value;
            }
        }
    }

    private string ListPath => Path.Combine(_folder, ListFile);

    /// <summary>The key file for a destination, protected under that destination's own id.</summary>
    public string KeyPath(Guid id) => Path.Combine(_folder, id.ToString("N") + KeySuffix);

    public IReadOnlyList<PublishDestination> Load() => Read().Destinations;

    /// <summary>
    /// One read. A current list yields its destinations and the stamp to pass back to <see cref="Write"/>. A
    /// missing file yields no destinations and the missing stamp so the first write creates it. A list that
    /// cannot be read because of a file failure reports not readable.
    /// </summary>
    public DestinationSnapshot Read()
    {
        try
        {
            // A list that does not deserialize comes back as not readable with its real stamp,
            // without an exception.
            return Snapshot(ReadContent(), out _);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The missing stamp with IsReadable false keeps Write from treating a file failure as
            // an empty list.
            return new DestinationSnapshot([], "missing", IsReadable: false);
        }
    }

    /// <summary>
    /// Reads, compares the stamp, and replaces the file under one exclusive lock. An unreadable list reports
    /// <c>unreadable</c> and a stamp other than the expected one reports <c>conflict</c>.
    /// </summary>
    public DestinationWriteResult Write(IReadOnlyList<PublishDestination> destinations, string expectedStamp)
    {
        ArgumentNullException.ThrowIfNull(destinations);
        ArgumentNullException.ThrowIfNull(expectedStamp);
        // A serializer refusal is returned as the reason before any file or lock is touched.
        var reason = DestinationSerializer.TrySerialize(destinations, out var content);
        if (reason is not null)
        {
            return new DestinationWriteResult(reason, null);
        }
        try
        {
            PrivateFiles.CreatePrivateDirectory(_folder);
            using var guard = AcquireLock();
            if (guard is null)
            {
                return new DestinationWriteResult("failed", null);
            }
            // The list is read again under the lock so the stamp comparison and the replace see
            // the same content.
            var before = ReadContent();
            var snapshot = Snapshot(before, out var beforeVersion);
            if (!snapshot.IsReadable)
            {
                return new DestinationWriteResult("unreadable", null);
            }
            // Ordinal comparison: the stamp is an exact token, so any change by another instance
            // since the caller's Read is a conflict.
            if (!string.Equals(snapshot.Stamp, expectedStamp, StringComparison.Ordinal))
            {
                return new DestinationWriteResult("conflict", null);
            }

            // The version one copy is set aside before the current list replaces it, so a crash between the two
            // writes leaves the older content on disk.
            var legacyPath = Path.Combine(_folder, VersionOneCopy);
            // Only content that exists and deserialized as version 0 or 1 is set aside; a missing
            // list has nothing to preserve.
            var preserveLegacy = before is not null && beforeVersion < 2;
            if (preserveLegacy)
            {
                PrivateFiles.WriteAtomic(legacyPath, before!);
            }

            ReplaceList(content);

            // The copy is removed only once the list read back is the one just written.
            var after = ReadContent();
            var saved = Snapshot(after, out _);
            // If the read back differs, the version one copy stays on disk while the write still
            // reports written.
            if (preserveLegacy && saved.IsReadable &&
                saved.Stamp == DestinationSnapshot.StampOf(content))
            {
                File.Delete(legacyPath);
            }
            return new DestinationWriteResult("written", saved);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new DestinationWriteResult("failed", null);
        }
    }

    public void SaveCredential(Guid id, SshCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        // Staging then committing at once requires the destination already to be in the saved
        // list, or the commit throws.
        StageCredential(id, credential);
        CommitCredential(id);
    }

    /// <summary>
    /// Stages a key before the destination list is saved, so a failed list write never detaches the existing
    /// destination from its working key. A staged key is not used until <see cref="CommitCredential"/> has moved
    /// it into place.
    /// </summary>
    public void StageCredential(Guid id, SshCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        PrivateFiles.CreatePrivateDirectory(_folder);
        Protect(StagedPath(id), id, credential);
    }

    /// <summary>
    /// Moves a staged key into place under the list lock, and only when the committed list still carries this
    /// destination. The staged file of a destination no longer in the list is discarded.
    /// </summary>
    public void CommitCredential(Guid id)
    {
        var staged = StagedPath(id);
        PrivateFiles.CreatePrivateDirectory(_folder);
        // A busy lock throws here instead of returning null, since the caller has no result object
        // to carry the failure.
        using var guard = AcquireLock() ??
            throw new IOException("The destinations are locked by another instance.");
        if (!File.Exists(staged))
        {
            throw new InvalidOperationException("No key is staged for this destination.");
        }
        // An unreadable list yields no destinations, so the staged key is deleted as if the
        // destination were gone.
        var present = Snapshot(ReadContent(), out _).Destinations.Any(destination => destination.Id == id);
        if (!present)
        {
            File.Delete(staged);
            throw new InvalidOperationException("The destination no longer exists.");
        }
        // The move overwrites, so committing replaces any earlier key for this id in one step.
        File.Move(staged, KeyPath(id), overwrite: true);
    }

    /// <summary>Removes a staged key that will not be committed, such as after a failed list write.</summary>
    public void DiscardStagedCredential(Guid id)
    {
        var path = StagedPath(id);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public SshCredential? LoadCredential(Guid id)
    {
        var file = new FileInfo(KeyPath(id));
        // A missing or oversized file reads as no credential rather than an error.
        if (!file.Exists || file.Length > MaxKeyFileBytes)
        {
            return null;
        }
        var protectedBytes = File.ReadAllBytes(file.FullName);
        byte[] plaintext;
        var legacy = false;
        try
        {
            // The id is part of the purpose, so a key file copied under another destination's name
            // does not unprotect.
            plaintext = Dpapi.Unprotect(protectedBytes, PurposeOf(id));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A key protected under the older purpose that does not carry the destination id.
            plaintext = Dpapi.Unprotect(protectedBytes, "zalvara/packager-ssh-key/v1");
            legacy = true;
        }
        try
        {
            var credential = SshCredential.FromBytes(plaintext);
            if (legacy)
            {
                // Re-protects the key under this destination's own purpose.
                PrivateFiles.WriteAtomic(file.FullName, Dpapi.Protect(plaintext, PurposeOf(id)));
            }
            return credential;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public bool HasCredential(Guid id) => File.Exists(KeyPath(id));

    /// <summary>Removes this destination's committed and staged keys, ignoring a key that is already gone.</summary>
    public void DeleteCredential(Guid id)
    {
        // The staged path is removed too, so a later commit cannot restore the key of a deleted
        // destination.
        foreach (var path in (string[])[KeyPath(id), StagedPath(id)])
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Removes committed key files whose id is not in the list. A busy lock or an unreadable list reports nothing
    /// removed; a file failure stops the sweep and reports the keys removed so far.
    /// </summary>
    public IReadOnlyList<Guid> PurgeOrphanCredentials()
    {
        if (!Directory.Exists(_folder))
        {
            return [];
        }
        var removed = new List<Guid>();
        try
        {
            using var guard = AcquireLock();
            var snapshot = Snapshot(ReadContent(), out _);
            // The list is read before the guard is checked; either a busy lock or an unreadable
            // list leaves every key file in place.
            if (guard is null || !snapshot.IsReadable)
            {
                return [];
            }
            var known = new HashSet<Guid>(snapshot.Destinations.Select(destination => destination.Id));
            foreach (var path in Directory.EnumerateFiles(_folder, "*" + KeySuffix))
            {
                var name = Path.GetFileName(path);
                // Rechecked case-insensitively because the enumeration pattern alone can match
                // names that do not end in the suffix.
                if (!name.EndsWith(KeySuffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Files whose stem is not a 32-digit N-format GUID are left alone, so unrelated
                // files survive the sweep.
                if (Guid.TryParseExact(name[..^KeySuffix.Length], "N", out var id) && !known.Contains(id))
                {
                    File.Delete(path);
                    removed.Add(id);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The keys removed so far are still reported.
        }
        return removed;
    }

    internal static string PurposeOf(Guid id) => "zalvara/packager-ssh-key/v1/" + id.ToString("N");

    private static void Protect(string path, Guid id, SshCredential credential)
    {
        // Only protected bytes reach the disk; the plaintext is zeroed even if protection or the write fails.
        var plaintext = credential.ToBytes();
        try
        {
            PrivateFiles.WriteAtomic(path, Dpapi.Protect(plaintext, PurposeOf(id)));
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// One staged key per destination id, so a save of one destination never touches another's staged key.
    /// </summary>
    private string StagedPath(Guid id) => KeyPath(id) + StagedSuffix;

    public void Dispose()
    {
        lock (_watcherLock)
        {
            _watcher?.Dispose();
            _watcher = null;
            // Handlers are dropped so a late watcher event can no longer reach a subscriber after
            // disposal.
            _changed = null;
        }
    }

    /// <summary>
    /// A snapshot of content that was read. Missing content yields the missing stamp; content that does not
    /// deserialize reports not readable.
    /// </summary>
    private static DestinationSnapshot Snapshot(byte[]? content, out int version)
    {
        // Version stays 0 for missing or unreadable content, which Write treats as below 2.
        version = 0;
        if (content is null)
        {
            return new DestinationSnapshot([], "missing", IsReadable: true);
        }
        var stamp = DestinationSnapshot.StampOf(content);
        if (!DestinationSerializer.TryDeserialize(content, out var list, out version))
        {
            return new DestinationSnapshot([], stamp, IsReadable: false);
        }
        return new DestinationSnapshot(list, stamp, IsReadable: true);
    }

    /// <summary>
    /// The size bound is enforced before the read: an oversized list yields a buffer that does not deserialize.
    /// Sharing failures are retried briefly.
    /// </summary>
    private byte[]? ReadContent()
    {
        const int MaxContentBytes = 65536;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var file = new FileInfo(ListPath);
                if (!file.Exists)
                {
                    return null;
                }
                // A buffer one byte over the bound is returned so the caller's deserialize fails
                // and the list reports not readable.
                return file.Length > MaxContentBytes
                    ? new byte[MaxContentBytes + 1]
                    : File.ReadAllBytes(file.FullName);
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException && attempt < 80)
            {
                Thread.Sleep(25);
            }
        }
    }

    /// <summary>Replaces the list under this instance's exclusive lock, retrying the move while a reader holds it.</summary>
    private void ReplaceList(byte[] content)
    {
        var deadline = DateTime.UtcNow + _lockTimeout;
        while (true)
        {
            try
            {
                PrivateFiles.WriteAtomic(ListPath, content);
                return;
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(25);
            }
        }
    }

    /// <summary>
    /// Exclusive open of the lock file, retried until the timeout. Null means busy past the deadline; the caller
    /// decides how to report that.
    /// </summary>
    private FileStream? AcquireLock()
    {
        // FileShare.None makes the open itself the lock; DeleteOnClose removes the marker with the handle.
        const FileSystemRights LockMarkerRights = FileSystemRights.ListDirectory | FileSystemRights.CreateFiles |
            FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes;
        var lockPath = Path.Combine(_folder, LockFile);
        var deadline = DateTime.UtcNow + _lockTimeout;
        while (true)
        {
            try
            {
                // OpenOrCreate with FileShare.None fails for any second holder, so a leftover
                // marker never blocks once its handle is closed.
                return new FileInfo(lockPath).Create(FileMode.OpenOrCreate, LockMarkerRights, FileShare.None,
                    bufferSize: 1, FileOptions.DeleteOnClose, PrivateFiles.FileSecurity());
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(25);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    private void StartWatching()
    {
        // Called under _watcherLock, so only one watcher is ever created per instance.
        if (_watcher is not null)
        {
            return;
        }
        try
        {
            PrivateFiles.CreatePrivateDirectory(_folder);
            _watcher = new FileSystemWatcher(_folder, ListFile)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
                    | NotifyFilters.CreationTime,
                IncludeSubdirectories = false
            };
            _watcher.Changed += OnFileEvent;
            _watcher.Created += OnFileEvent;
            _watcher.Deleted += OnFileEvent;
            _watcher.Renamed += OnFileEvent;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A folder that cannot be watched still lets subscription succeed; Changed is then
            // simply never raised.
            _watcher = null;
        }
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        EventHandler? handlers;
        lock (_watcherLock)
        {
            // The handler list is copied under the lock and invoked outside it, so a handler can
            // subscribe or unsubscribe without deadlock.
            handlers = _changed;
        }
        handlers?.Invoke(this, EventArgs.Empty);
    }
}
