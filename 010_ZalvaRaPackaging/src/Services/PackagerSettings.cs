using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Services;

/// <summary>
/// The operator's preferences kept between runs: the lists shown as cards rather than as a table.
/// </summary>
public sealed class PackagerSettings
{
    [JsonPropertyName("cardViews")] public List<string> CardViews { get; set; } = [];
}

[JsonSerializable(typeof(PackagerSettings))]
internal sealed partial class SettingsJsonContext : JsonSerializerContext;
