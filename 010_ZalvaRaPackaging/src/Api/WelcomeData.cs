using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

/// <summary>
/// The welcome block of a peer: the texts the installed application greets its user with, under the
/// names the device reads them by, and the installer's options.
/// </summary>
public sealed class WelcomeData
{
    [JsonPropertyName("firstName")] public string? FirstName { get; init; }
    [JsonPropertyName("organization")] public string? Organization { get; init; }
    [JsonPropertyName("language")] public string? Language { get; init; }
    [JsonPropertyName("supportEmail")] public string? SupportEmail { get; init; }
    [JsonPropertyName("supportPhone")] public string? SupportPhone { get; init; }
    [JsonPropertyName("supportUrl")] public string? SupportUrl { get; init; }
    [JsonPropertyName("profileName")] public string? ProfileName { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("installOptions")] public InstallOptionsData? InstallOptions { get; init; }
}
