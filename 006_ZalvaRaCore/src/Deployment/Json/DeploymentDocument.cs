using System.Text.Json.Serialization;
using ZalvaRa.Core.Policy.Json;

namespace ZalvaRa.Core.Deployment.Json;

// The .vpng protected header: cleartext and deliberately unsigned (REF-DEPLOYMENT.md §4.2).
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class JweHeader
{
	[JsonRequired, JsonPropertyName("alg")] public string Alg { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("enc")] public string Enc { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("cty")] public string Cty { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("kid")] public string Kid { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("epk")] public EphemeralKey Epk { get; set; } = new();

	// Optional advisory marker (REF-VALIDATION.md §"Application vendor"). It rides in this
	// unsigned cleartext header, so it never affects parsing, decryption, or which key opens the
	// file. A shell that knows the vendor cross-checks it (a mismatch is refused before any trust
	// evaluation); a shell with no expectation ignores it. Absent on every pre-vendor file.
	private string? _vci;
	/// <summary>
	/// The setter only runs when "vci" is present, so an absent field stays null while an explicit
	/// JSON null is rejected. This keeps "absent" the single way to omit it.
	/// </summary>
	[JsonPropertyName("vci")] public string? Vci { get => _vci; set => _vci = Required.NotNull(value); }
}

/// <summary>
/// Disallowing unmapped members rejects any unknown key inside epk rather than silently dropping
/// it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class EphemeralKey
{
	[JsonRequired, JsonPropertyName("kty")] public string Kty { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("crv")] public string Crv { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("x")] public string X { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("y")] public string Y { get; set; } = string.Empty;
}

/// <summary>
/// Unknown claim names fail deserialization, so adding a claim means adding a property here before
/// any file carrying it can be read.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class DeploymentClaimsDocument
{
	[JsonRequired, JsonPropertyName("serial")] public long Serial { get; set; }
	[JsonRequired, JsonPropertyName("iat")] public long Iat { get; set; }

	private long? _exp;
	/// <summary>
	/// Same rule as the other optional fields: omit the claim entirely or give a number; "exp":
	/// null is refused.
	/// </summary>
	[JsonPropertyName("exp")] public long? Exp { get => _exp; set => _exp = Required.NotNull(value); }

	// Audit convenience only, never an authority (REF-DEPLOYMENT.md §3.1): iss is not checked.
	private string? _iss;
	/// <summary>
	/// Explicit null is refused even though the value is never checked, to keep one shape for
	/// "absent".
	/// </summary>
	[JsonPropertyName("iss")] public string? Iss { get => _iss; set => _iss = Required.NotNull(value); }

	private string? _jti;
	[JsonPropertyName("jti")] public string? Jti { get => _jti; set => _jti = Required.NotNull(value); }

	// Plain string, not Guid: CompanionVendorRequirement.Id is only string-constrained, so a Guid
	// here would reject a valid policy whose required key carries another identifier format.
	[JsonRequired, JsonPropertyName("purpose")] public string Purpose { get; set; } = string.Empty;

	// The embedded policy is emitted even in encrypted-key mode: it names keys[], resetId, and
	// requires, which an encrypted-key device needs when it revalidates but could not read out of the
	// ciphertext (REF-DEPLOYMENT.md §4.4). The token field names the object a companion signed over;
	// what stays mandatory to verify is the token inside the zone (policyToken).
	[JsonRequired, JsonPropertyName("policy")] public System.Text.Json.JsonElement Policy { get; set; }
	private string? _policyToken;
	/// <summary>
	/// Optional in the document, but explicit null is refused; the field must be a string when
	/// present.
	/// </summary>
	[JsonPropertyName("policyToken")] public string? PolicyToken { get => _policyToken; set => _policyToken = Required.NotNull(value); }

	/// <summary>
	/// Required, but an empty array still deserializes; any minimum tunnel count is not enforced
	/// here.
	/// </summary>
	[JsonRequired, JsonPropertyName("tunnels")] public List<DeploymentTunnelDocument> Tunnels { get; set; } = [];
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class DeploymentTunnelDocument
{
	/// <summary>
	/// Required fields must be present in the JSON; the empty-string defaults only exist to satisfy
	/// non-nullable initialization and are overwritten.
	/// </summary>
	[JsonRequired, JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("privateKey")] public string PrivateKey { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("addresses")] public List<string> Addresses { get; set; } = [];
	[JsonRequired, JsonPropertyName("peerPublicKey")] public string PeerPublicKey { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("endpoint")] public string Endpoint { get; set; } = string.Empty;
	[JsonRequired, JsonPropertyName("allowedIPs")] public List<string> AllowedIps { get; set; } = [];

	private List<string>? _dns;
	/// <summary>
	/// Null after reading means the key was absent; an explicit null never gets here because the
	/// setter rejects it.
	/// </summary>
	[JsonPropertyName("dns")] public List<string>? Dns { get => _dns; set => _dns = Required.NotNull(value); }

	private List<string>? _searchDomains;
	[JsonPropertyName("searchDomains")] public List<string>? SearchDomains { get => _searchDomains; set => _searchDomains = Required.NotNull(value); }

	private int? _mtu;
	[JsonPropertyName("mtu")] public int? Mtu { get => _mtu; set => _mtu = Required.NotNull(value); }

	private string? _presharedKey;
	[JsonPropertyName("presharedKey")] public string? PresharedKey { get => _presharedKey; set => _presharedKey = Required.NotNull(value); }

	private int? _fallbackPort;
	[JsonPropertyName("fallbackPort")] public int? FallbackPort { get => _fallbackPort; set => _fallbackPort = Required.NotNull(value); }

	private int? _persistentKeepalive;
	[JsonPropertyName("persistentKeepalive")] public int? PersistentKeepalive { get => _persistentKeepalive; set => _persistentKeepalive = Required.NotNull(value); }

	private bool? _locked;
	/// <summary>
	/// Stays null when absent, so the reader can tell "not given" from an explicit false and apply
	/// its own default.
	/// </summary>
	[JsonPropertyName("locked")] public bool? Locked { get => _locked; set => _locked = Required.NotNull(value); }

	private bool? _connect;
	[JsonPropertyName("connect")] public bool? Connect { get => _connect; set => _connect = Required.NotNull(value); }
}
