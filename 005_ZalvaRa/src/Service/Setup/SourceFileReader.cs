using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Cryptography;
using ZalvaRa.Service.Setup;

namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>
/// What reading a source file gave: its bytes, or the error token of the import contract
/// (<c>source_not_found</c>, <c>source_reparse_point</c>, <c>source_too_large</c>,
/// <c>source_access_denied</c>, <c>source_unreadable</c>), and the protection of the file and of
/// its folder as they were when the file was read (Windows only).
/// </summary>
public sealed record SourceFileReadResult(
    byte[]? Content,
    string? Error,
    bool IsUtf16Le = false,
    FileSystemSecurity? FileSecurity = null,
    FileSystemSecurity? FolderSecurity = null)
{
    [MemberNotNullWhen(true, nameof(Content))]
    public bool Succeeded => Error is null && Content is not null;

    public static SourceFileReadResult Fail(string error) => new(null, error);
}

/// <summary>
/// Reads files the service is handed by path (installer sources, policy files, logs): capped, never
/// through a link, and checked to still be the file that was opened once it is read.
/// </summary>
public static class SourceFileReader
{
    /// <summary>Reads the whole file, refusing one larger than <paramref name="maxLength"/>.</summary>
    public static SourceFileReadResult Read(string path, int maxLength)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return SourceFileReadResult.Fail(Directory.Exists(path) ? "source_unreadable" : "source_not_found");
            }

            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return SourceFileReadResult.Fail("source_reparse_point");
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // One byte past the cap tells a file that grew after the length check apart.
            var content = new byte[Math.Min(stream.Length, maxLength) + 1];
            var read = stream.ReadAtLeast(content, content.Length, throwOnEndOfStream: false);
            info.Refresh();
            if (read > maxLength)
            {
                CryptographicOperations.ZeroMemory(content);
                return SourceFileReadResult.Fail("source_too_large");
            }

            // The path must still name the file that was read, and not a link put in its place.
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.Length != read)
            {
                CryptographicOperations.ZeroMemory(content);
                return SourceFileReadResult.Fail("source_unreadable");
            }

            var bytes = content[..read];
            CryptographicOperations.ZeroMemory(content);
            return OperatingSystem.IsWindows()
                ? new SourceFileReadResult(bytes, null, false, stream.GetAccessControl(),
                    new DirectoryInfo(info.DirectoryName!).GetAccessControl())
                : new SourceFileReadResult(bytes, null);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return SourceFileReadResult.Fail("source_not_found");
        }
        catch (UnauthorizedAccessException)
        {
            return SourceFileReadResult.Fail("source_access_denied");
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or NotSupportedException)
        {
            return SourceFileReadResult.Fail("source_unreadable");
        }
    }

    /// <summary>
    /// Reads at most the last <paramref name="maxBytes"/> of a file another process may still be
    /// writing (a log), telling a UTF-16 LE file (byte order mark) from UTF-8.
    /// </summary>
    public static SourceFileReadResult ReadTail(string path, int maxBytes)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return SourceFileReadResult.Fail(info.Exists ? "source_reparse_point" : "source_not_found");
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var mark = new byte[2];
            var utf16 = stream.ReadAtLeast(mark, 2, throwOnEndOfStream: false) == 2 && mark[0] == 0xFF && mark[1] == 0xFE;
            var length = stream.Length;
            // A UTF-16 tail starts after the byte order mark and on a character boundary.
            var start = Math.Max(utf16 ? 2 : 0, length - maxBytes);
            if (utf16 && start % 2 != 0)
            {
                start++;
            }

            stream.Position = start;
            var content = new byte[Math.Max(0, length - start)];
            var read = stream.ReadAtLeast(content, content.Length, throwOnEndOfStream: false);
            return new SourceFileReadResult(content[..read], null, utf16);
        }
        catch (UnauthorizedAccessException)
        {
            return SourceFileReadResult.Fail("source_access_denied");
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or NotSupportedException)
        {
            return SourceFileReadResult.Fail("source_unreadable");
        }
    }

    /// <summary>Reads the file like <see cref="Read"/> and deletes it, whether or not it could be used.</summary>
    public static SourceFileReadResult TakeOnce(string path, int maxLength)
    {
        var result = Read(path, maxLength);
        if (result.Error != "source_not_found")
        {
            Delete(path);
        }

        return result;
    }

    /// <summary>Deletes the file (a link itself, never its target); best effort.</summary>
    public static void Delete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Left in place: the caller has nothing better to do with it.
        }
    }

    /// <summary>
    /// Deletes the file only when its content still has the SHA-256 <paramref name="sha256"/>. True
    /// when it was deleted.
    /// </summary>
    public static bool DeleteIfUnchanged(string path, byte[] sha256)
    {
        ArgumentNullException.ThrowIfNull(sha256);
        var read = Read(path, ConfigImport.MaxReadLength);
        if (!read.Succeeded)
        {
            return false;
        }

        var same = CryptographicOperations.FixedTimeEquals(SHA256.HashData(read.Content), sha256);
        CryptographicOperations.ZeroMemory(read.Content);
        if (!same)
        {
            return false;
        }

        Delete(path);
        return !File.Exists(path);
    }
}
