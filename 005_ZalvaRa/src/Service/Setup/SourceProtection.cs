using System.Security.AccessControl;
using System.Security.Principal;

namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>
/// Whether a source file that was read sat where only SYSTEM and the administrators can change it:
/// the owner and every grant of a right to change the file or its folder belong to them.
/// </summary>
public static class SourceProtection
{
    private const FileSystemRights FileChangeRights = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.WriteAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    private const FileSystemRights FolderChangeRights = FileChangeRights | FileSystemRights.DeleteSubdirectoriesAndFiles;

    /// <summary>The TrustedInstaller service, which owns the system's own folders.</summary>
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>Null when the file is protected; otherwise why it is not.</summary>
    public static string? Check(SourceFileReadResult read)
    {
        ArgumentNullException.ThrowIfNull(read);
        if (read.FileSecurity is null || read.FolderSecurity is null)
        {
            return "The protection of the file could not be read.";
        }

        if (!IsProtected(read.FolderSecurity, FolderChangeRights))
        {
            return "The folder of the file can be changed by users other than SYSTEM and Administrators.";
        }

        return IsProtected(read.FileSecurity, FileChangeRights)
            ? null
            : "The file can be changed by users other than SYSTEM and Administrators.";
    }

    private static bool IsProtected(FileSystemSecurity security, FileSystemRights changeRights)
    {
        if (!IsTrusted(security.GetOwner(typeof(SecurityIdentifier))))
        {
            return false;
        }

        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.FileSystemRights & changeRights) != 0
                && !IsTrusted(rule.IdentityReference))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsTrusted(IdentityReference? identity) =>
        identity is SecurityIdentifier sid
        && (sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
            || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
            || sid.Value == TrustedInstallerSid);
}
