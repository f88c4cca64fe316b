/*
 * Supplies source-generated System.Text.Json metadata for PackagerProject and ProjectDocumentV1
 * through two context instances that share the same strict rules. Both reject numbers written as
 * JSON strings and nesting deeper than 16 levels, and leave null properties out when writing.
 * Compact differs only in its relaxed encoder, so characters such as '<' or non-ASCII letters are
 * written unescaped.
 */
namespace ZalvaRa.Packaging.Projects;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Source-generated metadata for packager project documents. Parsing is strict:
/// unknown members, comments, trailing commas and duplicate properties are rejected.
/// </summary>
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
    /// <summary>Strict options with relaxed JSON escaping for packager documents.</summary>
    public static ProjectJsonContext Compact { get; } = new(new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.Strict,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    });

    /// <summary>
    /// This has no Encoder, so Default keeps the standard escaping. Default copies these settings
    /// when it is built, and static fields start in text order, so this field must stay above
    /// Default; otherwise Default would read it as null during type initialization.
    /// </summary>
    private static readonly JsonSerializerOptions s_strictOptions = new()
    {
        AllowDuplicateProperties = false,
        AllowTrailingCommas = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16,
        NumberHandling = JsonNumberHandling.Strict,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>The document parser and serializer for project files.</summary>
    public static ProjectJsonContext Default { get; } = new(new JsonSerializerOptions(s_strictOptions));
}
