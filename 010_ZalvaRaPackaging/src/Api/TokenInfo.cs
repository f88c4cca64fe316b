using System;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

/// <remarks>
/// Contains cleartext bearer secrets. Keep this in a strictly isolated data-only DTO.
/// Never pass its contents to loggers, exceptions, diagnostics, or crash reports. The
/// <see cref="ToString"/> override only guards against accidental interpolation leaking
/// a secret via the default reference-type <see cref="Object.ToString"/>; it does not
/// make the contents safe to log in any other form.
/// </remarks>
internal sealed class TokenInfo
{
    [JsonPropertyName("accessToken")] public string? AccessToken { get; init; }
    [JsonPropertyName("tokenType")] public string? TokenType { get; init; }
    /// <summary>
    /// Nullable: a payload without the field deserializes to null rather than zero.
    /// </summary>
    [JsonPropertyName("expiresIn")] public int? ExpiresIn { get; init; }
    [JsonPropertyName("refreshToken")] public string? RefreshToken { get; init; }
    [JsonPropertyName("refreshExpiresAt")] public DateTimeOffset? RefreshExpiresAt { get; init; }

    /// <summary>
    /// Credentials-free summary, so an interpolated instance never leaks the bearer.
    /// </summary>
    public override string ToString()
    {
        // Fixed text that never reads the fields, so it stays secret-free whatever the token
        // values are.
        return "TokenInfo { AccessToken = ****, RefreshToken = **** }";
    }
}
