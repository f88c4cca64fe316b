using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Device;

/// <summary>
/// What the device link remembers between two starts of the service, in the profile folder: whether
/// the kept key is restricted, whether the server no longer knows the device, and its last answer.
/// </summary>
public sealed class DeviceStateFile
{
    public const string FileName = "device-state.json";

    private const int MaxLength = 16 * 1024;

    private readonly IProtectedFileSystem _fileSystem;
    private readonly string _folder;

    public DeviceStateFile(IProtectedFileSystem fileSystem, string folder)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentException.ThrowIfNullOrEmpty(folder);
        _fileSystem = fileSystem;
        _folder = folder;
    }

    private string FilePath => Path.Combine(_folder, FileName);

    /// <summary>The remembered state; a fresh one when the file is missing or unreadable.</summary>
    public async Task<DeviceStateRecord> ReadAsync(CancellationToken cancellationToken)
    {
        var bytes = await _fileSystem.ReadAsync(FilePath, cancellationToken).ConfigureAwait(false);
        if (bytes is not { Length: > 0 and <= MaxLength })
        {
            return new DeviceStateRecord();
        }

        try
        {
            return JsonSerializer.Deserialize(bytes, DeviceJsonContext.Default.DeviceStateRecord) ?? new DeviceStateRecord();
        }
        catch (JsonException)
        {
            return new DeviceStateRecord();
        }
    }

    public Task WriteAsync(DeviceStateRecord state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        _fileSystem.EnsureDirectory(_folder);
        return _fileSystem.WriteAsync(
            FilePath, JsonSerializer.SerializeToUtf8Bytes(state, DeviceJsonContext.Default.DeviceStateRecord), cancellationToken);
    }
}

/// <summary>The device link's remembered state.</summary>
/// <param name="Restricted">The kept key came in only as the recovery of a lost link.</param>
/// <param name="LinkLost">The server refused the device's token or key: a new key is needed.</param>
/// <param name="State">The device state last learned from the server (<c>DeviceStates</c>).</param>
/// <param name="CheckedAt">When the server last answered a sync.</param>
public sealed record DeviceStateRecord(
    bool Restricted = false, bool LinkLost = false, string? State = null, DateTimeOffset? CheckedAt = null);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DeviceStateRecord))]
internal sealed partial class DeviceJsonContext : JsonSerializerContext
{
}
