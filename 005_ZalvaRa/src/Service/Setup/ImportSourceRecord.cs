using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// The provenance of the already-imported profile: where its bytes came from and the
/// digest they carried, persisted in the protected data root.
/// </summary>
public sealed partial class ImportSourceRecord
{
    private const string FileName = "source.record";

    private readonly WindowsDataPaths _paths;
    private readonly IProtectedFileSystem _fileSystem;

    public ImportSourceRecord(WindowsDataPaths paths, IProtectedFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(fileSystem);
        _paths = paths;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// The record sits in the backup directory; WriteAsync creates the root and then the backup
    /// directory before writing.
    /// </summary>
    private string RecordPath => Path.Combine(_paths.Backup, FileName);

    public Task WriteAsync(string sourcePath, byte[] content, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(content);

        _fileSystem.EnsureDirectory(_paths.Root);
        _fileSystem.EnsureDirectory(_paths.Backup);
        // Hex of SHA-256 is always 64 characters, which ReadAsync checks for.
        string digest = Convert.ToHexString(SHA256.HashData(content));
        return _fileSystem.WriteAsync(
            RecordPath,
            Encoding.UTF8.GetBytes(digest + "\t" + sourcePath),
            cancellationToken);
    }

    public async Task<(string Path, byte[] Sha256)?> ReadAsync(CancellationToken cancellationToken)
    {
        byte[]? bytes = await _fileSystem.ReadAsync(RecordPath, cancellationToken).ConfigureAwait(false);
        if (bytes is null)
        {
            return null;
        }

        // Splitting at most twice keeps any later tabs inside the source path.
        string[] parts = Encoding.UTF8.GetString(bytes).Split('\t', 2);
        // Anything other than a 64-character digest and a path is treated as no record, not as an
        // error.
        if (parts.Length != 2 || parts[0].Length != 64)
        {
            return null;
        }

        try
        {
            return (parts[1], Convert.FromHexString(parts[0]));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public void Discard()
    {
        try
        {
            _fileSystem.Delete(RecordPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Best effort only; a stale record is overwritten by the next successful import.
        }
    }

    /// <summary>
    /// Recognises a profile copy staged under a msi-config-* temporary directory, either
    /// below a user profile of the profiles root or below the system profile.
    /// </summary>
    public static bool IsStagedCopy(
        string path,
        string? profilesDirectory,
        string? systemProfileDirectory = null)
    {
        // An empty path never matches a staged copy.
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(profilesDirectory))
        {
            // The root is normalised to one trailing backslash, so "C:\Users" and "C:\Users\" both
            // give "C:\Users\", and "C:\UsersX\..." does not match.
            string root = profilesDirectory.TrimEnd('\\') + '\\';
            if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                StagedTail().IsMatch(path[root.Length..]))
            {
                // A match under the profiles root wins; otherwise the system profile is checked.
                return true;
            }
        }

        if (!string.IsNullOrEmpty(systemProfileDirectory))
        {
            string root = systemProfileDirectory.TrimEnd('\\') + '\\';
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                SystemStagedTail().IsMatch(path[root.Length..]);
        }

        return false;
    }

    /// <summary>
    /// The Local System profile directory, derived from the system directory.
    /// </summary>
    public static string SystemProfileDirectory() =>
        Path.Combine(Environment.SystemDirectory, "config", "systemprofile");

    /// <summary>
    /// The profiles root from the ProfileList registry key, with environment variables
    /// expanded; null when it is absent.
    /// </summary>
    public static string? ProfilesDirectory()
    {
        using var key = Registry.LocalMachine
            .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
        string? value = key?.GetValue("ProfilesDirectory") as string;
        // The registry value can hold variables such as %SystemDrive%, so it is expanded before
        // being compared with paths.
        return value is null ? null : Environment.ExpandEnvironmentVariables(value);
    }

    // The per-run temporary directory carries a 32-digit hexadecimal name.
    [GeneratedRegex(
        @"^[^\\/:]+\\AppData\\Local\\Temp\\msi-config-[0-9a-f]{32}\\[^\\/:*?""<>|]+\.conf$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 1000)]
    private static partial Regex StagedTail();

    /// <summary>
    /// The system profile has no user-name segment, so its tail starts at AppData.
    /// </summary>
    [GeneratedRegex(
        @"^AppData\\Local\\Temp\\msi-config-[0-9a-f]{32}\\[^\\/:*?""<>|]+\.conf$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 1000)]
    private static partial Regex SystemStagedTail();
}
