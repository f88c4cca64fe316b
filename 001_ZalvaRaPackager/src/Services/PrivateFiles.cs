using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// Folders only this user can open, and files replaced whole: a reader sees the old content or the
/// new one, never half of each.
/// </summary>
internal static class PrivateFiles
{
    /// <summary>Creates the folder, readable by this user alone, when it does not exist yet.</summary>
    public static void CreatePrivateDirectory(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        var security = new DirectorySecurity();
        // Inherited entries are dropped, so the one rule below is all the folder and its files carry.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(CurrentUser(), FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
            AccessControlType.Allow));
        new DirectoryInfo(path).Create(security);
    }

    /// <summary>
    /// Writes <paramref name="content"/> to a file beside <paramref name="path"/>, then moves it over
    /// <paramref name="path"/>. A protected target gets this user's rule of its own; otherwise it
    /// takes its folder's.
    /// </summary>
    public static void WriteAtomic(string path, byte[] content, bool protectedTarget = false)
    {
        var staged = path + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            using (var output = new FileInfo(staged).Create(FileMode.CreateNew, FileSystemRights.Write | FileSystemRights.ReadData,
                FileShare.None, 4096, FileOptions.None, protectedTarget ? FileSecurity() : null))
            {
                output.Write(content);
                // On the disk before the move, so a crash cannot leave the new name on empty content.
                output.Flush(flushToDisk: true);
            }

            File.Move(staged, path, overwrite: true);
        }
        finally
        {
            File.Delete(staged);
        }
    }

    /// <summary>A file security that grants this user alone full control.</summary>
    public static FileSecurity FileSecurity()
    {
        var security = new FileSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(CurrentUser(), FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }

    private static SecurityIdentifier CurrentUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User ?? throw new InvalidOperationException("The current user has no security identifier.");
    }
}
