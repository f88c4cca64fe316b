/*
 * Wraps a read-only list of tunnel summaries in one required property.
 */
using System.Collections.Generic;

namespace ZalvaRa.Cli.Output.Json;

internal sealed record TunnelListOutput
{
    public required IReadOnlyList<TunnelSummaryOutput> Tunnels { get; init; }
}
