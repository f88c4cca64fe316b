using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Projects;

[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = JsonNumberHandling.Strict,
    ReadCommentHandling = JsonCommentHandling.Disallow,
    AllowTrailingCommas = false,
    AllowDuplicateProperties = false,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    MaxDepth = 16)]
[JsonSerializable(typeof(PackagerProject))]
[JsonSerializable(typeof(ProjectDocumentV1))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext
{
}
