/*
 * JSON summary of one tunnel: identifier, display name, and its locked and active flags.
 */
namespace ZalvaRa.Cli.Output.Json;

internal sealed record TunnelSummaryOutput
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public required bool IsLocked { get; init; }

    public required bool IsActive { get; init; }
}
