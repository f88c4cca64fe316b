using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Publishing;

/// <summary>
/// A saved publish target — an SFTP server, the remote folder to upload into, and
/// optionally a host-key fingerprint pin.
/// </summary>
public sealed class PublishDestination
{
    /// <summary>
    /// These strings are written to the file as-is, so renaming them changes the on-disk format.
    /// Loading does not check KeyType against them.
    /// </summary>
    public const string KeyTypeKeyFile = "keyFile";
    public const string KeyTypePassword = "password";

    /// <summary>
    /// Required on load, so the NewGuid initializer only gives an id to destinations created in
    /// memory.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Friendly name shown in the destination picker.</summary>
    [JsonRequired]
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("port")]
    public int Port { get; set; } = 22;

    [JsonRequired]
    [JsonPropertyName("user")]
    public string User { get; set; } = string.Empty;

    /// <summary>
    /// Absolute remote directory the package is uploaded into. Required.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("remoteFolder")]
    public string RemoteFolder { get; set; } = string.Empty;

    /// <summary><see cref="KeyTypeKeyFile"/> or <see cref="KeyTypePassword"/>.</summary>
    [JsonPropertyName("keyType")]
    public string KeyType { get; set; } = KeyTypeKeyFile;

    /// <summary>
    /// Pinned SSH host-key fingerprint.
    /// </summary>
    [JsonPropertyName("hostKeyFingerprint")]
    public string? HostKeyFingerprint { get; set; }

    [JsonPropertyName("hostKeyAlgorithm")]
    public string? HostKeyAlgorithm { get; set; }

    [JsonPropertyName("hostKeyServer")]
    public string? HostKeyServer { get; set; }

    /// <summary>
    /// Never serialized.
    /// </summary>
    [JsonIgnore]
    public string ServerKey { get; set; } = string.Empty;

    /// <summary>
    /// Not persisted, so it is false after every load.
    /// </summary>
    [JsonIgnore]
    public bool IsPinForThisServer { get; set; }

    /// <summary>
    /// Optional in the file: a missing enabled loads as true and a missing keyType as keyFile.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("lastTestedAt")]
    public DateTimeOffset? LastTestedAt { get; set; }

    [JsonIgnore]
    public string Label => string.IsNullOrWhiteSpace(Name) ? Host : $"{Name} ({Host})";
}
