using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// The outcome of reading a <c>.conf</c>: the configuration when no error was found, and every
/// error and warning by line.
/// </summary>
public sealed record ConfParseResult(
    TunnelConfiguration? Configuration,
    IReadOnlyList<ConfIssue> Errors,
    IReadOnlyList<ConfIssue> Warnings)
{
    /// <summary>Whether the text was read without error.</summary>
    [MemberNotNullWhen(true, nameof(Configuration))]
    public bool Succeeded => Configuration is not null && Errors.Count == 0;
}
