/*
 * Holds one tunnel's client template as stored in project JSON, under fixed camel-case property
 * names. Properties marked required must be present in the JSON, so their initializers only matter
 * for templates built in code. Keepalive falls back to 25 only when its property is absent; an
 * explicit null stays null. ToString masks the router private key.
 */
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Projects;

public sealed class ProjectTemplate
{
    [JsonRequired]
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("fallbackPort")]
    public int? FallbackPort { get; set; }

    [JsonRequired]
    [JsonPropertyName("peerPublicKey")]
    public string PeerPublicKey { get; set; } = string.Empty;

    /// <summary>
    /// Optional, but when present the serializer's consistency check rejects any value that
    /// TunnelKey.IsValid refuses.
    /// </summary>
    [JsonPropertyName("routerPrivateKey")]
    public string? RouterPrivateKey { get; set; }

    [JsonRequired]
    [JsonPropertyName("allowedIPs")]
    public List<string> AllowedIps { get; set; } = new();

    [JsonRequired]
    [JsonPropertyName("dns")]
    public List<string> Dns { get; set; } = new();

    [JsonRequired]
    [JsonPropertyName("searchDomains")]
    public List<string> SearchDomains { get; set; } = new();

    [JsonPropertyName("keepalive")]
    public int? Keepalive { get; set; } = DefaultKeepalive;

    [JsonPropertyName("mtu")]
    public int? Mtu { get; set; }

    /// <summary>
    /// Template-level, separate from the per-device lock.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("locked")]
    public bool Locked { get; set; } = true;

    [JsonRequired]
    [JsonPropertyName("connect")]
    public bool Connect { get; set; }

    public const int DefaultKeepalive = 25;

    public override string ToString() =>
        $"{nameof(ProjectTemplate)} {{ {nameof(DisplayName)} = {DisplayName}, {nameof(RouterPrivateKey)} = **** }}";
}
