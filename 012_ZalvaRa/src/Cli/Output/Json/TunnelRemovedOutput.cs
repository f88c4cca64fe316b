/*
 * JSON output identifying the removed tunnel alongside a list of tunnel summaries.
 */
using System.Collections.Generic;

namespace ZalvaRa.Cli.Output.Json;

internal sealed record TunnelRemovedOutput
{
    public required string Removed { get; init; }

    public required IReadOnlyList<TunnelSummaryOutput> Tunnels { get; init; }
}
