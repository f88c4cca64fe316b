using Microsoft.Win32.SafeHandles;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>An update package opened with sharing that forbids writers, paired with the path it was opened from.</summary>
/// <remarks>
/// The handle is opened once and only this object's bytes are hashed and examined afterward: reopening the path for
/// each step would leave a window between the checks that a writer could fill.
/// </remarks>
public sealed class OpenedPackage : IDisposable
{
    /// <exception cref="ArgumentException"><paramref name="path"/> is null or empty.</exception>
    public OpenedPackage(string path, SafeFileHandle handle)
    {
        // The path is required because it names the package in later checks; the handle alone is
        // what gets read.
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(handle);
        Path = path;
        Handle = handle;
    }

    /// <summary>The path the package was opened from.</summary>
    public string Path { get; }

    /// <summary>The open handle; derive a fresh stream from it per examination, never reuse one across readers.</summary>
    public SafeFileHandle Handle { get; }

    /// <inheritdoc/>
    public void Dispose() => Handle.Dispose();
}
