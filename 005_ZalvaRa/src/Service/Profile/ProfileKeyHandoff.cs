using System.Security.Cryptography;
using System.Text;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Profile;

/// <summary>
/// Passes an install key from the helper that ran the package to the service, through a file next to the
/// staged package.
/// </summary>
/// <remarks>
/// <para>
/// As an argument the key would appear in the install log and on a command line.
/// </para>
/// <para>
/// The file is only read next to one of the service's own staged copies, and the whole file is capped.
/// </para>
/// </remarks>
public static class ProfileKeyHandoff
{
    public const string FileName = "install-key.txt";

    /// <summary>The most bytes read from the file.</summary>
    public const int MaxLength = 1024;

    /// <summary>Where the managed install leaves the key, next to its staged program.</summary>
    public static string? PathFor(string stagedPackage)
    {
        var directory = Path.GetDirectoryName(stagedPackage);
        // A path with no directory part gives null, and callers then treat the key as absent.
        return directory is null ? null : Path.Combine(directory, FileName);
    }

    /// <summary>
    /// Reads the key and removes the file, so that the key does not stay on disk. Returns null when there is none.
    /// </summary>
    public static InstallKey? TryTake(string stagedPackage, Func<string, bool> isStagedCopy)
    {
        ArgumentNullException.ThrowIfNull(isStagedCopy);
        // Only the service's own copies of the package may name a key; the file crossed a security boundary.
        if (string.IsNullOrEmpty(stagedPackage) || !isStagedCopy(stagedPackage))
        {
            return null;
        }

        var file = PathFor(stagedPackage);
        if (file is null)
        {
            return null;
        }

        // The file is read and removed in one step, as the bytes it was written as.
        var bytes = SourceFileReader.TakeOnce(file, MaxLength).Content;
        if (bytes is null)
        {
            return null;
        }

        try
        {
            // A key written with a byte order mark must not be refused as broken.
            var start = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? Encoding.UTF8.Preamble.Length : 0;
            // ASCII decoding turns any byte above 127 into a question mark, so such a key fails
            // TryParse rather than passing through altered.
            var argument = Encoding.ASCII.GetString(bytes, start, bytes.Length - start)
                .Trim('\uFEFF', ' ', '\t', '\r', '\n');
            return InstallKey.TryParse(argument, out var key) ? key : null;
        }
        finally
        {
            // The key must not stay in memory, whether or not it parsed.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>Deletes the file without reading it, for when the package turns out not to be the managed one.</summary>
    public static void Delete(string stagedPackage, Func<string, bool> isStagedCopy)
    {
        ArgumentNullException.ThrowIfNull(isStagedCopy);
        // The same staged copy check as TryTake applies, so deletion never reaches a file beside
        // an arbitrary path.
        if (!string.IsNullOrEmpty(stagedPackage) && isStagedCopy(stagedPackage)
            && PathFor(stagedPackage) is { } file)
        {
            SourceFileReader.Delete(file);
        }
    }
}
