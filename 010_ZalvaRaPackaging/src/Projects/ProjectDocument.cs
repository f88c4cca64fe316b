/*
 * Defines the version 1 project file and the source-generated JSON context that reads and writes
 * it strictly. Properties marked required must be present, while unknown or duplicate properties,
 * comments, trailing commas and quoted numbers are rejected. Nulls are left out on write, and
 * nesting is capped at 16 levels.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Projects;

public sealed class ProjectDocumentV1 {
    /// <summary>
    /// The initializer only sets the version on new documents, because a file being read must still
    /// carry it.
    /// </summary>
    [JsonRequired] public int Version { get; set; } = 1;
    [JsonRequired] public Guid Id { get; set; }
    [JsonRequired] public string Name { get; set; } = string.Empty;
    [JsonRequired] public string Issuer { get; set; } = string.Empty;
    [JsonRequired] public DateTimeOffset CreatedAt { get; set; }
    [JsonRequired] public DateTimeOffset ModifiedAt { get; set; }
    /// <summary>
    /// This property is not required, so it may be missing on read, and it is left out on write
    /// while null.
    /// </summary>
    public long? LastSerial { get; set; }
    [JsonRequired] public ProjectTemplate Template { get; set; } = ProjectTemplates.Blank;
    /// <summary>
    /// Clone gives an empty-object element that does not depend on its parsing document.
    /// </summary>
    [JsonRequired] public JsonElement Policy { get; set; } = JsonDocument.Parse("{}").RootElement.Clone();
    [JsonRequired] public ProjectRouter Router { get; set; } = new();
    [JsonRequired] public ProjectPool Pool { get; set; } = new();
    [JsonRequired] public List<DeviceDocumentV1> Devices { get; set; } = [];
    [JsonRequired] public List<IssuedPackage> History { get; set; } = [];
    /// <summary>
    /// This property is not required, so a file without it loads with an empty list.
    /// </summary>
    public List<PublicationRecord> Publications { get; set; } = [];
}

public sealed record PublicationRecord(Guid DeviceId, PublicationTarget Target, DateTimeOffset PublishedAt);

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
internal sealed partial class ProjectJsonContext : JsonSerializerContext;
