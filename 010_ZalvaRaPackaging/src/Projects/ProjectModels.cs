/*
 * Defines the shapes of a packager project's tunnel settings and a System.Text.Json
 * source-generated context that reads and writes them under strict rules. A ProjectDocumentV1
 * wraps a PackagerProject, which holds an optional ProjectTunnel. ProjectTemplate carries the same
 * settings under camelCase JSON names, with most members required. Parsing through the context
 * rejects unknown or duplicate properties, comments, trailing commas and numbers written as
 * strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Projects;

public sealed class PackagerProject
{
    /// <summary>
    /// Null when the JSON has no Tunnel member, and because nulls are ignored on write it is then
    /// left out of the output.
    /// </summary>
    public ProjectTunnel? Tunnel { get; init; }
}

/// <summary>
/// None of these members is marked required, so an omitted member keeps its empty-string or
/// empty-list default instead of failing. A JSON null for them fails, because nullable annotations
/// are respected.
/// </summary>
public sealed class ProjectTunnel
{
    // ---------------- REQUIRED ----------------

    public string DisplayName { get; set; } = string.Empty;

    public string Endpoint { get; set; } = string.Empty;

    /// <summary>
    /// Router private key (WireGuard base64).
    /// </summary>
    public string RouterPrivateKey { get; set; } = string.Empty;


    /// <summary>
    /// Null means no fallback port. Strict number handling means the value must be a JSON number,
    /// so "51820" written as a string fails.
    /// </summary>
    public int? FallbackPort { get; set; }

    public string PeerPublicKey { get; set; } = string.Empty;

    public List<string> AllowedIPs { get; set; } = [];
    public List<string> Dns { get; set; } = [];
    public List<string> SearchDomains { get; set; } = [];

    // ---------------- OPTIONAL ----------------


    public int? Mtu { get; set; }
    public int? Keepalive { get; set; }

    /// <summary>
    /// controls the Locked property within the generated appsettings.json settings.
    /// </summary>
    public bool Locked { get; set; }

    /// <summary>
    /// controls the Connect property within the generated appsettings.json settings.
    /// </summary>
    public bool Connect { get; set; }
}

public sealed class ProjectTemplate
{
    /// <summary>
    /// Without these explicit names the context would match the C# property names exactly, since no
    /// naming policy is set.
    /// </summary>
    [JsonPropertyName("displayName")]
    public required string DisplayName { get; set; }

    [JsonPropertyName("endpoint")]
    public required string Endpoint { get; set; }

    [JsonPropertyName("fallbackPort")]
    public int? FallbackPort { get; set; }

    [JsonPropertyName("peerPublicKey")]
    public required string PeerPublicKey { get; set; }

    [JsonPropertyName("routerPrivateKey")]
    public string? RouterPrivateKey { get; set; }

    [JsonPropertyName("allowedIPs")]
    public required List<string> AllowedIps { get; set; }

    [JsonPropertyName("dns")]
    public required List<string> Dns { get; set; }

    [JsonPropertyName("searchDomains")]
    public required List<string> SearchDomains { get; set; }

    [JsonPropertyName("mtu")]
    public int? Mtu { get; set; }

    [JsonPropertyName("keepalive")]
    public int? Keepalive { get; set; }

    [JsonPropertyName("locked")]
    public required bool Locked { get; set; }

    [JsonPropertyName("connect")]
    public required bool Connect { get; set; }
}

public sealed class ProjectDocumentV1
{
    public PackagerProject? PackagerProject { get; set; }
}

[JsonSourceGenerationOptions(
    AllowDuplicateProperties = false,
    AllowTrailingCommas = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = JsonNumberHandling.Strict,
    ReadCommentHandling = JsonCommentHandling.Disallow,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    MaxDepth = 16
)]
[JsonSerializable(typeof(PackagerProject))]
[JsonSerializable(typeof(ProjectDocumentV1))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext;
