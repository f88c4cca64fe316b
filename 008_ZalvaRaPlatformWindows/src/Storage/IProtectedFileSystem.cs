namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>
/// Reads and writes files whose owner and DACL are established when the directory tree is
/// created, before any sensitive content reaches it.
/// </summary>
public interface IProtectedFileSystem
{
    /// <summary>
    /// Creates the directory and applies its security. Creation and security are one
    /// operation, so a component's directory never exists without its security.
    /// </summary>
    void EnsureDirectory(string path);

    /// <summary>
    /// Lists the files of a directory whose names end with the given suffix.
    /// </summary>
    IReadOnlyList<string> ListFiles(string directory, string suffix);

    /// <summary>Reads the content of a file, or <see langword="null"/> when it does not exist or cannot be read.</summary>
    Task<byte[]?> ReadAsync(string path, CancellationToken cancellationToken);

    /// <summary>Creates or replaces the content of a file.</summary>
    Task WriteAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken);

    /// <summary>
    /// Removes a file from disk and verifies that it is gone. Returns
    /// <see langword="false"/> when it still exists afterwards, so callers never report a
    /// delete that did not happen.
    /// </summary>
    bool Delete(string path);

    /// <summary>
    /// Reports what a write or read would find at the path, or <see langword="null"/> when
    /// nothing is there.
    /// </summary>
    ProtectedEntry? Inspect(string path);

    /// <summary>
    /// Lists the full paths of a directory's entries, directories and files alike. Returns
    /// an empty list when the directory does not exist or cannot be read.
    /// </summary>
    IReadOnlyList<string> ListEntries(string directory);

    /// <summary>
    /// Takes ownership of an existing path and replaces its access list with the protected
    /// one, so that its entries can be read and removed.
    /// </summary>
    void Reset(string path, bool isDirectory);

    /// <summary>
    /// Removes a component from disk and verifies that its path no longer remains.
    /// </summary>
    void Remove(string path);
}
