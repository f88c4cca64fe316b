using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Cli.Output.Json;

/// <summary>
/// Error detail shape for the JSON output's non-success branch. Renders as
/// <c>{ Code, ExitCode, Message, Issues }</c>.
/// </summary>
internal sealed record ErrorDetailOutput
{
    /// <summary>
    /// Every property is required, so an initializer must set all four.
    /// </summary>
    public required string Code { get; init; }
    public required int ExitCode { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two errors with equal but separate issue
    /// lists are unequal.
    /// </summary>
    public required IReadOnlyList<IssueOutput> Issues { get; init; }
}
