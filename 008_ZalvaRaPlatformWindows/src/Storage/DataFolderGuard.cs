using System.Security.AccessControl;
using ZalvaRa.Platform.Windows.Ipc;

namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>
/// Prepares the machine data folder and its protected subfolders, and repairs them when
/// needed rather than failing on content an old version left behind.
/// </summary>
/// <remarks>
/// Repair is tolerant: anything that is not where it should be gets removed instead of
/// aborting, because a stale partial state must not block the service. Known subfolders are
/// kept with their ACL reset; inside them only files with a trusted owner remain.
/// </remarks>
public sealed class DataFolderGuard
{
    private readonly IProtectedFileSystem _fileSystem;

    public DataFolderGuard(IProtectedFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Created is true only when nothing existed at the root; Repaired is true when the root was
    /// replaced or its contents cleaned.
    /// </summary>
    public DataFolderReport Prepare(WindowsDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        var counter = new Counter();
        var repaired = false;
        var existing = _fileSystem.Inspect(paths.Root);

        if (existing is not null)
        {
            // A link or a file in place of the root is removed outright and the whole tree is
            // rebuilt below.
            if (existing.IsReparsePoint || !existing.IsDirectory)
            {
                _fileSystem.Remove(paths.Root);
                counter.Value++;
                repaired = true;
            }
            else if (!existing.HasExpectedAcl || !ServicePipeServerVerifier.IsTrustedOwner(existing.OwnerSid))
            {
                // Only the last path segment is compared, without regard to casing, matching the
                // filesystem's case-insensitive names.
                var knownFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    Path.GetFileName(paths.Tunnels),
                    Path.GetFileName(paths.Active),
                    Path.GetFileName(paths.Logs),
                    Path.GetFileName(paths.PolicyState),
                    Path.GetFileName(paths.Backup),
                    Path.GetFileName(paths.Updates),
                    Path.GetFileName(paths.Profile),
                    Path.GetFileName(paths.History),
                    Path.GetFileName(paths.Settings),
                };

                RepairDirectory(paths.Root, knownFolders, counter);
                repaired = true;
            }
        }

        // Runs after any repair so missing folders are recreated, whether the root was new,
        // removed or cleaned.
        _fileSystem.EnsureDirectory(paths.Root);
        _fileSystem.EnsureDirectory(paths.Tunnels);
        _fileSystem.EnsureDirectory(paths.Active);
        _fileSystem.EnsureDirectory(paths.Logs);
        _fileSystem.EnsureDirectory(paths.PolicyState);
        _fileSystem.EnsureDirectory(paths.Backup);
        _fileSystem.EnsureDirectory(paths.Updates);
        _fileSystem.EnsureDirectory(paths.Profile);
        _fileSystem.EnsureDirectory(paths.History);
        _fileSystem.EnsureDirectory(paths.Settings);

        return new DataFolderReport(
            Created: existing is null,
            Repaired: repaired,
            RemovedEntries: counter.Value);
    }

    /// <summary>
    /// allowedFolders is non-null only at the root; at deeper levels null means no subfolders are
    /// allowed.
    /// </summary>
    private void RepairDirectory(string directory, HashSet<string>? allowedFolders, Counter removed)
    {
        // The directory's ACL is reset before listing so its entries can be read and removed.
        _fileSystem.Reset(directory, isDirectory: true);

        foreach (var entry in _fileSystem.ListEntries(directory))
        {
            var inspected = _fileSystem.Inspect(entry);

            // An entry that vanished between listing and inspection is skipped.
            if (inspected is null)
            {
                continue;
            }

            // A reparse point is removed as a link without being followed, so nothing outside the
            // tree is touched.
            if (inspected.IsReparsePoint)
            {
                _fileSystem.Remove(entry);
                removed.Value++;
                continue;
            }

            // The root may only contain the known folders and the known files; below it only
            // files are kept. A file is kept only when its owner is trusted, and its ACL is
            // reset.
            var allowed = allowedFolders is null
                ? !inspected.IsDirectory
                : inspected.IsDirectory
                    ? allowedFolders.Contains(Path.GetFileName(entry))
                    : WindowsDataPaths.RootFileNames.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase);

            if (!allowed ||
                (!inspected.IsDirectory && !ServicePipeServerVerifier.IsTrustedOwner(inspected.OwnerSid)))
            {
                // A rejected directory is removed together with everything below it, and counts as
                // a single removed entry.
                RemoveTree(entry, inspected.IsDirectory);
                removed.Value++;
                continue;
            }

            if (inspected.IsDirectory)
            {
                RepairDirectory(entry, allowedFolders: null, removed);
            }
            else
            {
                _fileSystem.Reset(entry, isDirectory: false);
            }
        }
    }

    private void RemoveTree(string path, bool isDirectory)
    {
        // The ACL is reset first so that the entry can be removed.
        _fileSystem.Reset(path, isDirectory);

        if (isDirectory)
        {
            foreach (var child in _fileSystem.ListEntries(path))
            {
                var inspected = _fileSystem.Inspect(child);

                if (inspected is null)
                {
                    continue;
                }

                // A reparse point is removed as a link, its target left untouched.
                if (inspected.IsReparsePoint)
                {
                    _fileSystem.Remove(child);
                    continue;
                }

                RemoveTree(child, inspected.IsDirectory);
            }
        }

        _fileSystem.Remove(path);
    }

    /// <summary>
    /// A reference type so the count is shared through the recursive calls.
    /// </summary>
    private sealed class Counter
    {
        public int Value { get; set; }
    }
}
