/*
 * Reads a profile's name and its first and last values from French-keyed JSON, with both address
 * fields parsed through LenientTextConverter.
 */
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

/// <summary>The webpanel's minimal profile record (name + allocated addresses).</summary>
public sealed class ProfileSummary
{
    [JsonPropertyName("nom")] public string? Name { get; init; }
    [JsonPropertyName("premiere")]
    [JsonConverter(typeof(LenientTextConverter))]
    public string? First { get; init; }
    [JsonPropertyName("derniere")]
    [JsonConverter(typeof(LenientTextConverter))]
    public string? Last { get; init; }
}
