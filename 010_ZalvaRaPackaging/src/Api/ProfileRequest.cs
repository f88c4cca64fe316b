using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

/// <summary>
/// Body of the profile write routes (create and update).
/// </summary>
public sealed class ProfileRequest
{
    [JsonPropertyName("name")] public string? Name { get; init; }
    /// <summary>
    /// Nullable so an update body can leave the range unset; First and Last are ints here, while
    /// ProfileSummary reads the same values as text.
    /// </summary>
    [JsonPropertyName("first")] public int? First { get; init; }
    [JsonPropertyName("last")] public int? Last { get; init; }
    [JsonPropertyName("apiAllowed")] public bool? ApiAllowed { get; init; }
    [JsonPropertyName("destinations")] public IReadOnlyList<string>? Destinations { get; init; }
}
