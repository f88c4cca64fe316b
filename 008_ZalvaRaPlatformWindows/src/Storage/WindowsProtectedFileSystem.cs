using System.Security.AccessControl;
using System.Security.Principal;

namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>
/// The data folder on NTFS: directories are created with an access list that admits only
/// SYSTEM and the administrators and is inherited by everything written below them.
/// </summary>
public sealed class WindowsProtectedFileSystem : IProtectedFileSystem
{
    /// <summary>Owner SYSTEM; SYSTEM and Administrators only, inherited by subfolders and files; nothing inherited from above.</summary>
    private const string DirectorySddl = "O:SYG:SYD:PAI(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";

    private const string FileSddl = "O:SYG:SYD:PAI(A;;FA;;;SY)(A;;FA;;;BA)";

    private static readonly SecurityIdentifier _system = new(WellKnownSidType.LocalSystemSid, null);

    private static readonly SecurityIdentifier _administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>True when this process runs as the Local System account.</summary>
    public bool IsLocalSystem
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem;
        }
    }

    /// <summary>Throws <see cref="IOException"/> when the path is missing or is a link, a junction or another reparse point.</summary>
    public static void EnsureNoReparsePoint(string path)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException($"{path} is a reparse point.");
        }
    }

    public void EnsureDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            EnsureNoReparsePoint(path);
            return;
        }

        var security = new DirectorySecurity();
        security.SetSecurityDescriptorSddlForm(DirectorySddl);
        // The folder is created with its descriptor in one call, so it never exists unprotected.
        new DirectoryInfo(path).Create(security);
    }

    public IReadOnlyList<string> ListFiles(string directory, string suffix)
    {
        var folder = new DirectoryInfo(directory);
        if (!folder.Exists)
        {
            return [];
        }

        return folder.EnumerateFiles()
            .Where(file => !file.Attributes.HasFlag(FileAttributes.ReparsePoint)
                && file.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            .Select(file => file.Name)
            .ToList();
    }

    public async Task<byte[]?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            EnsureNoReparsePoint(path);
            return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public async Task WriteAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        EnsureNoReparsePoint(directory);
        // Written beside the target and moved over it, so a reader never sees half a file; the
        // file inherits the folder's access list.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                FileOptions.Asynchronous | FileOptions.WriteThrough);
            await using (stream.ConfigureAwait(false))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public bool Delete(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        return !File.Exists(path);
    }

    public ProtectedEntry? Inspect(string path)
    {
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }

        var isDirectory = attributes.HasFlag(FileAttributes.Directory);
        FileSystemSecurity security = isDirectory
            ? new DirectoryInfo(path).GetAccessControl()
            : new FileInfo(path).GetAccessControl();
        var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        // Expected: nothing but allow entries for SYSTEM and the administrators, explicit or
        // inherited from the protected root.
        var expected = security.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .All(rule => rule.AccessControlType == AccessControlType.Allow
                && (rule.IdentityReference.Equals(_system) || rule.IdentityReference.Equals(_administrators)));
        return new ProtectedEntry(isDirectory, attributes.HasFlag(FileAttributes.ReparsePoint), owner?.Value ?? string.Empty,
            expected);
    }

    public IReadOnlyList<string> ListEntries(string directory)
    {
        try
        {
            return Directory.Exists(directory) ? Directory.GetFileSystemEntries(directory) : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public void Reset(string path, bool isDirectory)
    {
        // Setting the owner to SYSTEM uses the take-ownership right of the service account, so
        // an entry left by another account becomes readable and removable.
        if (isDirectory)
        {
            var security = new DirectorySecurity();
            security.SetSecurityDescriptorSddlForm(DirectorySddl);
            new DirectoryInfo(path).SetAccessControl(security);
        }
        else
        {
            var security = new FileSecurity();
            security.SetSecurityDescriptorSddlForm(FileSddl);
            new FileInfo(path).SetAccessControl(security);
        }
    }

    public void Remove(string path)
    {
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return;
        }

        // A directory link is removed as a link: its target is never entered.
        if (attributes.HasFlag(FileAttributes.Directory))
        {
            Directory.Delete(path);
        }
        else
        {
            File.Delete(path);
        }

        if (Path.Exists(path))
        {
            throw new IOException($"{path} remains after its removal.");
        }
    }
}
