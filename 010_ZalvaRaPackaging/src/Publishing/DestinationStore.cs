using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Publishing;

/// <summary>
/// Atomic JSON load/save for the destinations file.
/// <list type="definition">
///   <item>
///     <term>File</term>
///     <description><c>&lt;StorageRoot&gt;/destinations.json</c> — UTF-8, schema
///       <c>{ version, destinations }</c>.</description>
///   </item>
///   <item>
///     <term>Missing file</term>
///     <description>Returns an empty document; the file is created on the first save.</description>
///   </item>
///   <item>
///     <term>Invalid file</term>
///     <description>An unreadable or unparseable file fails loudly rather than silently
///       behaving as an empty list — a corrupt store must not masquerade as "no targets",
///       because the next save would overwrite it.</description>
///   </item>
/// </list>
/// </summary>
public sealed class DestinationStore(string storageRoot)
{
    private const int SchemaVersion = 1;

    public string FilePath { get; } = Path.Combine(storageRoot, "destinations.json");

    /// <summary>Returns an empty document when the file does not exist yet.</summary>
    /// <exception cref="InvalidOperationException">The file exists but cannot be read or parsed.</exception>
    public async Task<DestinationsDocument> LoadAsync(CancellationToken ct = default)
    {
        // A missing file is the normal first-run state; nothing is written until SaveAsync.
        if (!File.Exists(FilePath))
        {
            return new DestinationsDocument();
        }

        try
        {
            await using var stream = File.OpenRead(FilePath);
            return await JsonSerializer.DeserializeAsync(stream, DestinationJsonContext.Default.DestinationsDocument, ct)
                       ?? new DestinationsDocument();
        }
        catch (JsonException ex)
        {
            // Schema violations also arrive here as JsonException: a missing required property, an
            // unknown property, a duplicate key, a null in a non-nullable property, or nesting
            // deeper than 8.
            throw new InvalidOperationException(
                $"The destinations file is not valid JSON and cannot be loaded: {FilePath}", ex);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException(
                $"The destinations file could not be read: {FilePath}", ex);
        }
    }

    /// <summary>Persists the document atomically (temp file + replace).</summary>
    public async Task SaveAsync(DestinationsDocument document, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(document);

        // File.Create fails when the folder is missing; CreateDirectory does nothing if it exists.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

        // Normalise the schema version on write so a document created in memory
        // ({ Version = 0 }) never lands on disk without one.
        var toWrite = document.Version == SchemaVersion
            ? document
            : new DestinationsDocument { Version = SchemaVersion, Destinations = document.Destinations };

        // The temp file sits beside the target, so the Move is a rename within one folder and
        // readers see either the old file or the new one, never a partial write.
        var tempPath = FilePath + ".tmp";
        try
        {
            // The stream must be closed before the Move, which is why it is scoped to this block.
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(
                    stream, toWrite, DestinationJsonContext.Default.DestinationsDocument, ct);
            }

            File.Move(tempPath, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // On failure the existing destinations.json is left untouched; only the partial temp
            // file is removed.
            TryDelete(tempPath);
            throw new InvalidOperationException(
                $"The destinations file could not be saved to {FilePath}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Swallows every exception so a failed cleanup cannot replace the error being reported.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best-effort cleanup */ }
    }
}

/// <summary>
/// AOT/Trim-safe serializer context for the destinations document.
/// Property names are explicit to match the <c>destinations.json</c> schema.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.Unspecified,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = JsonNumberHandling.Strict,
    ReadCommentHandling = JsonCommentHandling.Disallow,
    AllowTrailingCommas = false,
    AllowDuplicateProperties = false,
    RespectNullableAnnotations = true,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    MaxDepth = 8)]
[JsonSerializable(typeof(DestinationsDocument))]
internal sealed partial class DestinationJsonContext : JsonSerializerContext
{
}
