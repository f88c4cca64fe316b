using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

/// <summary>
/// The account an operator administers, and the tenants it reads.
/// </summary>
public sealed class TenantAdminRecord
{
    [JsonPropertyName("compte")] public string? Account { get; init; }
    [JsonPropertyName("tenants")] public IReadOnlyList<string>? Tenants { get; init; }

    /// <summary>
    /// True when the payload answered the route's contract — both fields
    /// present, meaning a (possibly empty) tenant list. Keeps an unrecognised
    /// or truncated answer from reading as "administers nothing".
    /// </summary>
    public bool IsComplete() => !string.IsNullOrEmpty(Account) && Tenants != null;
}
