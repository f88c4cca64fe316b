/*
 * Keeps downloaded update installers in one folder. DownloadAsync streams a package from
 * UpdateHttpClient into a file with the partial suffix and passes it a SHA-256 hash object. It
 * renames that file to the final name only after the download reports success. The renamed file
 * comes back as an OpenedPackage holding a read handle, which callers pass on for verification.
 * When protectFiles is set, the partial file is created with PackageSddl instead of inherited
 * permissions. Clean removes leftovers of both kinds.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using ZalvaRa.Core.Updates;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// Downloaded packages.
/// </summary>
public sealed class UpdatePackageStore
{
    /// <summary>
    /// A partial name is the target name with this suffix appended, such as
    /// update-{version}-{architecture}.msi.download, so it ends with PartialSuffix and not
    /// PackageSuffix; Clean matches both case-insensitively.
    /// </summary>
    private const string PackageSuffix = ".msi";
    private const string PartialSuffix = ".download";

    /// <summary>SYSTEM only.</summary>
    public const string PackageSddl = "O:SYG:SYD:PAI(A;;FA;;;SY)";

    private readonly string _folder;
    private readonly bool _protectFiles;

    public UpdatePackageStore(string folder, bool protectFiles)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        // Stored as a full path so Folder and every name built from it stay absolute even if the
        // current directory changes later.
        _folder = Path.GetFullPath(folder);
        _protectFiles = protectFiles;
    }

    public string Folder => _folder;

    /// <summary>Deletes packages and partial downloads; returns how many files were removed.</summary>
    public int Clean()
    {
        // A missing folder means nothing has been downloaded yet; returning 0 avoids the exception
        // EnumerateFiles would throw.
        if (!Directory.Exists(_folder))
            return 0;
        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(_folder))
        {
            // Only top-level files ending in .msi or .download are deleted; other files and
            // subfolders are left alone.
            if (!file.EndsWith(PackageSuffix, StringComparison.OrdinalIgnoreCase)
                && !file.EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            File.Delete(file);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// The name depends only on the version text and the architecture, so downloading the same
    /// manifest again targets the same file.
    /// </summary>
    public static string FileNameOf(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return $"update-{manifest.Version.Text}-{manifest.Architecture}{PackageSuffix}";
    }

    /// <summary>
    /// Downloads into the folder under a partial name, moves the file into place on success and
    /// returns it opened for reading.
    /// </summary>
    public async Task<(OpenedPackage? Package, UpdateFetchResult Result)> DownloadAsync(
        UpdateManifest manifest,
        UpdateHttpClient http,
        IReadOnlyCollection<string> allowedHosts,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(http);
        // The folder is created if absent, then checked by EnsureNoReparsePoint before any file is
        // written inside it.
        Directory.CreateDirectory(_folder);
        WindowsProtectedFileSystem.EnsureNoReparsePoint(_folder);
        var target = Path.Combine(_folder, FileNameOf(manifest));
        var partial = target + PartialSuffix;
        try
        {
            UpdateFetchResult result;
            // The stream and the hash are disposed before the result is examined, so the partial
            // file is closed by the time it is moved.
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var stream = CreateFile(partial);
                await using (stream.ConfigureAwait(false))
                {
                    result = await http.DownloadAsync(
                        manifest.Url, manifest.SizeBytes, allowedHosts, stream, hash, cancellationToken)
                        .ConfigureAwait(false);
                    // Flushing inside the using block writes buffered data before the stream
                    // closes and the file is renamed.
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            if (!result.Succeeded)
            {
                // A NotPublished result is rewritten as a PackageMissing failure; any other
                // failure is returned unchanged, and no package is opened.
                return (null, result.NotPublished
                    ? UpdateFetchResult.Fail(UpdateFetchFailure.PackageMissing, "HTTP 404 for the package.")
                    : result);
            }
            // Overwrite replaces a same-named package left by an earlier download; after the move
            // the partial path is gone, so the finally block has nothing to delete.
            File.Move(partial, target, overwrite: true);
            return (OpenReadOnly(target), result);
        }
        finally
        {
            // Runs on failure, on cancellation and on exceptions, so an incomplete download is
            // removed.
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }

    /// <summary>
    /// Read sharing so the verification and Windows Installer can open the package after this
    /// handle was opened.
    /// </summary>
    public static OpenedPackage OpenReadOnly(string path)
    {
        var full = Path.GetFullPath(path);
        // FileShare.Read lets other readers open the file but rejects anyone opening it for
        // writing while this handle is open.
        var handle = File.OpenHandle(full, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None, 0);
        return new OpenedPackage(full, handle);
    }

    private FileStream CreateFile(string path)
    {
        // Without protection the partial file gets the default permissions inherited from the
        // folder.
        if (!_protectFiles)
        {
            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920,
                FileOptions.Asynchronous);
        }
        var security = new FileSecurity();
        security.SetSecurityDescriptorSddlForm(PackageSddl);
        // The security descriptor is applied as the file is created, so the file never exists with
        // inherited permissions; FileShare.None keeps others from opening it while it is written.
        return new FileInfo(path).Create(
            FileMode.Create,
            FileSystemRights.ListDirectory
            | FileSystemRights.CreateFiles
            | FileSystemRights.AppendData
            | FileSystemRights.ReadExtendedAttributes
            | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.ReadAttributes
            | FileSystemRights.WriteAttributes
            | FileSystemRights.ReadPermissions
            | FileSystemRights.Synchronize,
            FileShare.None, 81920, FileOptions.Asynchronous, security);
    }
}
