using System.Text.Json;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Updates;

/// <summary>
/// The updater's memory between two passes, in the updates folder.
/// It only holds dates and counters: losing or corrupting it gives the updater
/// a few extra checks, not a way to install an old version.
/// </summary>
public sealed class UpdateStateStore
{
    private readonly IProtectedFileSystem _fileSystem;
    private readonly string _file;

    /// <summary>Initializes a new instance.</summary>
    public UpdateStateStore(IProtectedFileSystem fileSystem, string updatesFolder)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentException.ThrowIfNullOrEmpty(updatesFolder);

        _fileSystem = fileSystem;
        _file = Path.Combine(updatesFolder, "state.json");
    }

    /// <summary>Reads the state, or a fresh one when it is missing or unreadable.</summary>
    public async Task<UpdateStateRecord> ReadAsync(CancellationToken cancellationToken)
    {
        // One bound for every read: nobody may make the updater read an unbounded file.
        const int MaxBytes = 64 * 1024;

        var bytes = await _fileSystem.ReadAsync(_file, cancellationToken)
            .ConfigureAwait(false);

        // An empty file is treated like a missing one, so a write cut short at zero bytes starts
        // the updater afresh instead of failing the parse.
        if (bytes is null || bytes.Length is 0 or > MaxBytes)
        {
            return new UpdateStateRecord();
        }

        try
        {
            // A literal null in the file deserializes to null, which is replaced by a fresh record
            // like any other unreadable content.
            return JsonSerializer.Deserialize(bytes, UpdateJsonContext.Default.UpdateStateRecord)
                ?? new UpdateStateRecord();
        }
        catch (JsonException)
        {
            return new UpdateStateRecord();
        }
    }

    /// <summary>Writes the state.</summary>
    public Task WriteAsync(UpdateStateRecord state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);

        // The source-generated context keeps the written shape identical to what ReadAsync
        // expects.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            state,
            UpdateJsonContext.Default.UpdateStateRecord);

        return _fileSystem.WriteAsync(_file, bytes, cancellationToken);
    }
}
