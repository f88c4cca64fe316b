/*
 * Gives the packager its disk access. Reads refuse missing files, and files over a caller's byte
 * bound, before loading them. Writes go through PrivateFiles, either atomically or as new-only
 * files. Copies stream the source into a fresh destination while hashing it. No state is shared
 * beyond a static encoder.
 */
using System.Security.Cryptography;
using System.Text;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// File access for the packager: bounded reads, atomic and private writes, and copies that hash what they copy.
/// </summary>
internal sealed class WindowsPackagerFileSystem : IPackagerFileSystem
{
    /// <summary>
    /// No byte order mark, so a private file holds exactly the UTF-8 bytes of its content string.
    /// </summary>
    private static readonly UTF8Encoding _utf8 = new(encoderShouldEmitUTF8Identifier: false);

    public async Task<byte[]> ReadAllBytesAsync(string path, int maxBytes, CancellationToken cancellationToken)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            throw new FileNotFoundException("The file does not exist.", path);
        }
        // The bound is checked against the reported length before any read, so an oversized file
        // is never loaded; a file of exactly maxBytes passes.
        if (file.Length > maxBytes)
        {
            throw new IOException("The file is too large.");
        }
        return await File.ReadAllBytesAsync(file.FullName, cancellationToken);
    }

    public Task WriteAtomicAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        // Cancellation is checked only up front; the write itself is synchronous and runs to
        // completion.
        cancellationToken.ThrowIfCancellationRequested();
        PrivateFiles.WriteAtomic(path, content, protectedTarget: true);
        return Task.CompletedTask;
    }

    public async Task WritePrivateFileAsync(string path, string content, CancellationToken cancellationToken)
    {
        var bytes = _utf8.GetBytes(content);
        try
        {
            // Created only when absent: an existing file is refused rather than overwritten.
            await using var output = PrivateFiles.CreateNew(path);
            await output.WriteAsync(bytes, cancellationToken);
        }
        finally
        {
            // The encoded bytes are zeroed even when creating or writing the file fails.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public async Task<string> CopyFileAsync(string source, string destination, CancellationToken cancellationToken)
    {
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // CreateNew makes the copy fail rather than overwrite an existing destination.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 81920, FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // Only the bytes read on this pass are hashed and written, so a short final read of
            // 100 bytes adds just those 100.
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        // The SHA-256 of exactly the copied bytes, as 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path) => PrivateFiles.CreatePrivateDirectory(path);

    /// <summary>Ignores a file that is already gone.</summary>
    public void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
