using System.Text.Json.Serialization;

namespace ZalvaRa.Core.Policy.Json;

/// <summary>
/// The protected header of a policy token: algorithm, key identifier and type. All three members
/// are required, and all other members are unmapped; the verifier still constrains every value
/// (the algorithm allow-list, the pinned key, the deprecated "JWT" header type), but a header
/// missing one, or carrying an extra member, does not deserialize. See
/// <see cref="PolicyJwtClaims"/> for why requiredness lives in this contract.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class PolicyJwtHeader
{
    /// <summary>
    /// The allow-list check of this value happens in the verifier; here it only has to be present
    /// as a string.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("alg")]
    public string Alg { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("kid")]
    public string Kid { get; set; } = string.Empty;

    /// <summary>
    /// Any string deserializes; refusing "JWT" is the verifier's job.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("typ")]
    public string Typ { get; set; } = string.Empty;
}
