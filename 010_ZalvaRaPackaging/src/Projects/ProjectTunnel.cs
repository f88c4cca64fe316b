/*
 * Groups one tunnel's id, enabled flag, template, router and pool for project JSON, and every one
 * of these properties is required on load. Create sets only the id and leaves the rest at their
 * defaults, while ToString masks the router private key.
 */
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Projects;

public sealed class ProjectTunnel
{
    [JsonRequired]
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonRequired]
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonRequired]
    [JsonPropertyName("template")]
    public ProjectTemplate Template { get; set; } = new();

    [JsonRequired]
    [JsonPropertyName("router")]
    public ProjectRouter Router { get; set; } = new();

    [JsonRequired]
    [JsonPropertyName("pool")]
    public ProjectPool Pool { get; set; } = new();

    public static ProjectTunnel Create(Guid id) => new() { Id = id };

    public override string ToString() =>
        $"{nameof(ProjectTunnel)} {{ {nameof(Id)} = {Id}, {nameof(Template.DisplayName)} = {Template.DisplayName}, {nameof(Template.RouterPrivateKey)} = **** }}";
}
