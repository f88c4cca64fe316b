using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

/// <summary>Payload envoyé à POST /new.</summary>
public sealed record NewPeerRequest(string? Nom, string PublicKey);

/// <summary>Payload envoyé à POST /key (rotation de l'identité pair).</summary>
public sealed record InstallKeyRequest(string PublicKey);

/// <summary>Réponse de POST /api/apply — génération d'un paquet d'installation pour un pair.</summary>
public sealed class WelcomeData
{
    /// <summary>
    /// A missing field reads as an empty string, not null, so these properties are always written,
    /// even when empty; the null-skipping rule in the context never applies to them.
    /// </summary>
    public string PackageId { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string BootstrapPath { get; set; } = "";
    public string ApplyScriptPath { get; set; } = "";
}

/// <summary>Informations sur le core bastion (GET /api/core).</summary>
public sealed class CoreInfo
{
    /// <summary>
    /// The empty default makes an absent key read as "" rather than null.
    /// </summary>
    public string PublicKey { get; set; } = "";
}

/// <summary>Payload envoyé à POST /api/profiles (création de profil).</summary>
public sealed record ProfileRequest(
    string Name,
    string? Description,
    string Rule,
    bool IsDefault,
    IReadOnlyList<string> Destinations);

/// <summary>Client API enregistré, tel que renvoyé par l'API.</summary>
public sealed record ApiClientRecord
{
    /// <summary>
    /// Guid is not nullable: an absent id reads as Guid.Empty and is still written.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("nom")]
    public string? Name { get; init; }

    [JsonPropertyName("prefixe")]
    public string? Prefix { get; init; }

    /// <summary>
    /// Nullable so an absent flag stays null and is left out on write, rather than becoming false.
    /// </summary>
    [JsonPropertyName("allowAdmin")]
    public bool? AllowAdmin { get; init; }

    [JsonPropertyName("sujets")]
    public IReadOnlyList<string>? Subjects { get; init; }

    [JsonPropertyName("sources")]
    public IReadOnlyList<string>? Sources { get; init; }

    [JsonPropertyName("certSha256")]
    public string? CertificateSha256 { get; init; }

    [JsonPropertyName("publication")]
    public bool? Publication { get; init; }

    /// <summary>
    /// Left unset, these dates are null and omitted from the output.
    /// </summary>
    [JsonPropertyName("creeLe")]
    public DateTimeOffset? CreatedAt { get; init; }

    [JsonPropertyName("renouveleLe")]
    public DateTimeOffset? RenewedAt { get; init; }

    [JsonPropertyName("revoqueLe")]
    public DateTimeOffset? RevokedAt { get; init; }

    [JsonPropertyName("ancienneCleExpire")]
    public DateTimeOffset? PreviousKeyExpiresAt { get; init; }
}
