using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Projects;

[JsonSerializable(typeof(ProjectDocumentV1))]
[JsonSerializable(typeof(PackagerProject))]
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
internal sealed partial class ProjectJsonContext : JsonSerializerContext
{
}
