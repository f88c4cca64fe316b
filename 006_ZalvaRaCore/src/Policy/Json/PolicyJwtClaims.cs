using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRa.Core.Policy.Json;

/// <summary>
/// Claims of the policy JSON Web token: the envelope metadata, then the policy document under its
/// own "policy" claim. <see cref="JsonUnmappedMemberHandling.Disallow"/> plus required declared
/// claims means a token without the metadata claims, and a token carrying any other claim, is a
/// parse failure, so envelope conformance is enforced by the contract and the parser together.
/// Integer values are read at the source type: narrowing from a 64-bit token value to 32-bit is
/// not accepted.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class PolicyJwtClaims
{
    /// <summary>
    /// A missing "iat" fails the parse; a JSON number that does not fit a 64-bit integer fails too.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("iat")]
    public long Iat { get; set; }

    /// <summary>
    /// No JsonRequired here: an absent "exp" stays null, but an explicit null fails through the
    /// setter guard.
    /// </summary>
    private long? _exp;
    [JsonPropertyName("exp")]
    public long? Exp { get => _exp; set => _exp = Required.NotNull(value); }

    /// <summary>
    /// Same rule as "exp": absent stays null, an explicit null is a parse failure.
    /// </summary>
    private long? _nbf;
    [JsonPropertyName("nbf")]
    public long? Nbf { get => _nbf; set => _nbf = Required.NotNull(value); }

    [JsonRequired]
    [JsonPropertyName("iss")]
    public string Iss { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("jti")]
    public string Jti { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("purpose")]
    public string Purpose { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("serial")]
    public long Serial { get; set; }

    /// <summary>
    /// Kept as a raw element so the policy document is parsed against its own contract in a
    /// separate step.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("policy")]
    public JsonElement Policy { get; set; }
}
