using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Publishing;

/// <summary>
/// Versioned container for the saved publish targets. Kept as an object rather
/// than a bare array so the schema can grow without a migration.
/// </summary>
public sealed class DestinationsDocument
{
    /// <summary>
    /// Defaults to the same 1 as DestinationStore.SchemaVersion; the loaded value is not checked.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonRequired]
    [JsonPropertyName("destinations")]
    public List<PublishDestination> Destinations { get; set; } = [];
}
