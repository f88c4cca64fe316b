using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

/// <summary>
/// A tenant the signed-in account may work in, as the tenants route lists it.
/// </summary>
public sealed class TenantRecord
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("nom")] public string? Name { get; init; }
}

/// <summary>
/// The tunnel display name of the active tenant. Sent with a null name, it asks for the default.
/// </summary>
public sealed class TenantTunnelName
{
    [JsonPropertyName("tunnelDisplayName")] public string? TunnelDisplayName { get; init; }
    [JsonPropertyName("isDefault")] public bool? IsDefault { get; init; }
}
