using System.Text.Json.Serialization;
using ZalvaRa.Packaging.Publishing;

namespace ZalvaRa.Packaging.Projects;

/// <summary>
/// One thing verification did to the share, kept in the project so the device
/// list can answer "what is there" without opening the share.
/// </summary>
public sealed class PublicationRecord
{
    /// <summary>
    /// These three strings are the only actions the serializer accepts on load.
    /// </summary>
    public const string ActionPublish = "publish";
    public const string ActionWithdraw = "withdraw";
    public const string ActionAbsent = "absent";

    /// <summary>
    /// The bound that hostnames and folder paths are truncated to.
    /// </summary>
    public const int MaxTextLength = 253;

    [JsonRequired]
    [JsonPropertyName("action")]
    public string Action { get; set; } = ActionPublish;

    [JsonRequired]
    [JsonPropertyName("at")]
    public DateTimeOffset At { get; set; }

    [JsonRequired]
    [JsonPropertyName("deviceId")]
    public Guid DeviceId { get; set; }

    [JsonRequired]
    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("serial")]
    public long? Serial { get; set; }

    /// <summary>
    /// The place the file was written to, kept so a record without a
    /// destination identity can still be matched with its destination.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("folder")]
    public string Folder { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("fileId")]
    public string FileId { get; set; } = string.Empty;

    /// <summary>
    /// Null on a v1 record, for which it is unknown. Such a record is matched
    /// on the place above.
    /// </summary>
    [JsonPropertyName("destinationId")]
    public Guid? DestinationId { get; set; }

    /// <summary>
    /// The port of the place the file was written to; null when unknown.
    /// </summary>
    [JsonPropertyName("port")]
    public int? Port { get; set; }

    [JsonPropertyName("user")]
    public string? User { get; set; }

    /// <summary>
    /// Whether the entry records the file no longer being on the share.
    /// </summary>
    [JsonIgnore]
    public bool IsClosing => Action is ActionWithdraw or ActionAbsent;

    /// <summary>
    /// Whether the entry is about this destination: by identity where the
    /// record carries one, otherwise by the place.
    /// </summary>
    public bool IsAbout(PublishDestination destination)
    {
        ArgumentNullException.ThrowIfNull(destination);

        if (DestinationId is { } id)
        {
            return id == destination.Id;
        }

        // The destination's place is bounded the same way as on store, so a long host or folder
        // still compares equal to its stored tail.
        return string.Equals(Host, Bounded(destination.Host), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Folder, Bounded(destination.RemoteFolder), StringComparison.Ordinal)
            && (Port is null || Port == destination.Port)
            && (User is null || string.Equals(User, destination.User, StringComparison.Ordinal));
    }

    /// <summary>
    /// Whether the two entries are about the same share: by identity where
    /// both carry one, otherwise on the place and on a connection where both
    /// remember one.
    /// </summary>
    public bool IsSamePlace(PublicationRecord other)
    {
        ArgumentNullException.ThrowIfNull(other);

        if (DestinationId is { } id
            && other.DestinationId is { } otherId)
        {
            // When both sides carry an identity the place is ignored, even if the hosts differ.
            return id == otherId;
        }

        return string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Folder, other.Folder, StringComparison.Ordinal)
            && (Port is null || other.Port is null || Port == other.Port)
            && (User is null || other.User is null || string.Equals(User, other.User, StringComparison.Ordinal));
    }

    /// <summary>
    /// Tail-keeping truncation: the end of a path is the part that matters.
    /// </summary>
    public static string Bounded(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // The ellipsis takes one character, so the result is exactly MaxTextLength: for 300
        // characters, "…" plus the last 252.
        return value.Length <= MaxTextLength ? value : "…" + value[(value.Length - MaxTextLength + 1)..];
    }

    public static PublicationRecord For(
        string action,
        DateTimeOffset at,
        Guid deviceId,
        string deviceName,
        PublishDestination destination,
        string fileId)
    {
        ArgumentNullException.ThrowIfNull(destination);

        // DestinationId is always set here, so only v1 records fall back to matching on the place.
        return new()
        {
            At = at,
            Action = action,
            DeviceId = deviceId,
            DeviceName = deviceName,
            Host = Bounded(destination.Host),
            Folder = Bounded(destination.RemoteFolder),
            FileId = fileId,
            DestinationId = destination.Id,
            Port = destination.Port,
            User = destination.User
        };
    }
}
