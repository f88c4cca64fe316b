/*
 * JSON output for a saved tunnel, its warnings and any generated preshared key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalvaRa.Cli.Output.Json;

internal sealed record TunnelSavedOutput
{
    public required TunnelOutput Tunnel { get; init; }

    public required IReadOnlyList<IssueOutput> Warnings { get; init; }

    /// <summary>
    /// When no key was generated, the property is left out of the JSON entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GeneratedPresharedKey { get; init; }

    /// <summary>
    /// Shows the key as **** or "none", so string formatting never prints its value.
    /// </summary>
    public override string ToString() =>
        $"TunnelSavedOutput {{ Tunnel = {Tunnel.DisplayName}, GeneratedPresharedKey = {(GeneratedPresharedKey is null ? "none" : "****")} }}";
}
