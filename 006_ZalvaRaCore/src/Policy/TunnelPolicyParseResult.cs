using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Policy;

/// <summary>Outcome of parsing and validating a policy document.</summary>
public sealed record TunnelPolicyParseResult(TunnelPolicy? Policy, string? Error, string? Detail)
{
    /// <summary>Whether the parse produced a policy.</summary>
    [MemberNotNullWhen(true, nameof(Policy))]
    public bool Succeeded => Policy is not null && Error is null;

    /// <summary>A failed result.</summary>
    public static TunnelPolicyParseResult Fail(string error, string detail)
        => new(null, error, detail);
}
