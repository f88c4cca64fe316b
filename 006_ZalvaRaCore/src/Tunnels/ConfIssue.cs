namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// A problem found while reading or validating a tunnel configuration. Carries the line number and
/// a stable code, never a value — so diagnostics, errors and logs stay safe to print.
/// </summary>
public sealed record ConfIssue(int LineNumber, string Code, string? Key = null);
