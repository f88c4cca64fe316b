using System.Text.Json.Serialization;

namespace ZalvaRa.Service.Diagnostics;

/// <summary>
/// Source-generated JSON metadata for the diagnostics summary (a string-to-string map), written
/// indented. Native AOT serializes through this rather than reflection.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class DiagnosticsJsonContext : JsonSerializerContext
{
}
