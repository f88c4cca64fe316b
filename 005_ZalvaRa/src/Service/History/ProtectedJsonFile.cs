using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.History;

/// <summary>
/// A JSON file in the service folder: read and written through the protected file system, and
/// rewritten whole rather than edited in place.
///
/// The shared base machinery: the history file and the settings file share the
/// reading, the sizing, the corruption recovery and the write.
/// </summary>
internal sealed partial class ProtectedJsonFile<T> where T : class
{
    private readonly IProtectedFileSystem _fileSystem;
    private readonly string _folder;
    private readonly int _maxBytes;
    private readonly JsonTypeInfo<T> _typeInfo;
    private readonly Func<T> _empty;
    private readonly Func<T, bool> _isValid;
    private readonly ILogger _logger;

    public ProtectedJsonFile(
        IProtectedFileSystem fileSystem,
        string folder,
        string fileName,
        int maxBytes,
        JsonTypeInfo<T> typeInfo,
        Func<T> empty,
        Func<T, bool> isValid,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        _fileSystem = fileSystem;
        _folder = folder;
        FilePath = Path.Combine(folder, fileName);
        FileName = fileName;
        _maxBytes = maxBytes;
        _typeInfo = typeInfo;
        _empty = empty;
        _isValid = isValid;
        _logger = logger;
    }

    /// <summary>The file name, logged when it cannot be read or written.</summary>
    public string FileName { get; }

    public string FilePath { get; }

    /// <summary>
    /// Reads the document.
    /// A missing, truncated, oversized or unreadable file yields the empty one rather than
    /// failing: a file that is empty, oversized or invalid is replaced by the empty document.
    /// </summary>
    public async Task<T> ReadAsync(CancellationToken cancellationToken)
    {
        byte[]? payload;
        try
        {
            payload = await _fileSystem.ReadAsync(FilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only the exception type is logged: its message carries the path of the file.
            LogUnreadable(_logger, FileName, exception.GetType().Name);
            // A read failure does not rewrite the file, unlike a damaged one, so a transient lock
            // cannot wipe the preferences.
            return _empty();
        }

        // A null payload means no file yet: the empty document is returned without writing one.
        if (payload is null)
        {
            return _empty();
        }

        string? problem = null;
        T? document = null;
        // An empty file counts as damaged too, and is overwritten with the empty document.
        if (payload.Length == 0 || payload.Length > _maxBytes)
        {
            problem = "size";
        }
        else
        {
            try
            {
                document = JsonSerializer.Deserialize(payload, _typeInfo);
                // Deserialize can return null for the literal "null"; that is treated like invalid
                // content.
                if (document is null || !_isValid(document))
                {
                    problem = "content";
                }
            }
            catch (JsonException)
            {
                problem = "syntax";
            }
        }

        if (problem is null)
        {
            return document!;
        }

        LogReset(_logger, FileName, problem);
        var empty = _empty();
        // The reset is best effort: a failed write still returns the empty document, and the next
        // read retries the reset.
        await TryWriteAsync(empty, cancellationToken).ConfigureAwait(false);
        return empty;
    }

    /// <summary>
    /// Writes the file.
    /// A failure is logged without the exception message — which carries the path of the file —
    /// and returned: a failed write does not abort the operation.
    /// </summary>
    public async Task<bool> TryWriteAsync(T document, CancellationToken cancellationToken)
    {
        try
        {
            // The folder is recreated before each write, so a deleted folder does not make every
            // later write fail.
            _fileSystem.EnsureDirectory(_folder);
            await _fileSystem
                .WriteAsync(FilePath, JsonSerializer.SerializeToUtf8Bytes(document, _typeInfo), cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The message is not logged: it would disclose the path of the file written.
            LogUnwritable(_logger, FileName, exception.GetType().Name);
            return false;
        }
    }

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The history file {FileName} was unusable ({Problem}): it has been reset.")]
    private static partial void LogReset(ILogger logger, string fileName, string problem);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The history file {FileName} cannot be read ({ExceptionType}).")]
    private static partial void LogUnreadable(ILogger logger, string fileName, string exceptionType);

    [LoggerMessage(Level = LogLevel.Error, Message = "The history file {FileName} cannot be written ({ExceptionType}).")]
    private static partial void LogUnwritable(ILogger logger, string fileName, string exceptionType);
}
