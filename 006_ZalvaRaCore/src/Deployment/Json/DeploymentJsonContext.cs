namespace ZalvaRa.Core.Deployment.Json;

/// <summary>
/// Source-generated <see cref="System.Text.Json.Serialization.JsonSerializerContext"/>
/// covering every wire shape ZalvaRa.Core serializes or deserializes
/// for the portal-provisioned-tunnels flow. Keep this surface narrow:
/// every new DTO belongs here so the generator can emit a non-reflection
/// path.
/// </summary>
[System.Text.Json.Serialization.JsonSerializable(typeof(DeploymentClaimsDocument))]
[System.Text.Json.Serialization.JsonSerializable(typeof(JweHeader))]
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
    ReadCommentHandling = System.Text.Json.JsonCommentHandling.Disallow,
    AllowTrailingCommas = false,
    AllowDuplicateProperties = false,
    RespectNullableAnnotations = true,
    MaxDepth = 8)]
internal sealed partial class DeploymentJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
