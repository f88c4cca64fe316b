/*
 * Converts destination lists into versioned UTF-8 JSON through a source-generated context and
 * enforces limits before any bytes are handed out. Serialize wraps the list in a document tagged
 * with CurrentVersion. TrySerialize checks the count first, then per-entry well-formedness and
 * unique ids, then the encoded size, and returns a status string or null together with the bytes.
 * IsWellFormed combines the id, remote-path, token and host-key checks. Deserialize turns any
 * false result from TryDeserialize into an empty list.
 */
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Publishing;

public static partial class DestinationSerializer
{
    public const int MaxBytes = 64 * 1024;
    public const int MaxDestinations = 32;
    public const int CurrentVersion = 2;
    public const int OldestVersion = 1;

    public static byte[] Serialize(IReadOnlyList<PublishDestination> destinations)
    {
        ArgumentNullException.ThrowIfNull(destinations);
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new DestinationsDocument { Version = CurrentVersion, Destinations = destinations.ToList() },
            DestinationJsonContext.Default.DestinationsDocument);
    }

    public static string? TrySerialize(IReadOnlyList<PublishDestination> destinations, out byte[] content)
    {
        ArgumentNullException.ThrowIfNull(destinations);
        // Set before the first return so the out value is an empty array on every rejection path.
        content = [];
        if (destinations.Count > MaxDestinations)
        {
            return "too_many";
        }
        if (!IsValidList(destinations))
        {
            return "invalid";
        }

        var json = Serialize(destinations);
        // Size can only be known after encoding because it depends on string contents; an
        // oversized payload gets the same "too_many" status as an over-count list.
        if (json.Length > MaxBytes)
        {
            return "too_many";
        }

        content = json;
        return null;
    }

    public static bool IsWellFormed(PublishDestination destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // An empty Guid is rejected. Null host-key fields pass, but a server name that is present
        // must be at most 259 characters, each from '!' to '~', so spaces and control characters
        // fail.
        return destination.Id != Guid.Empty
            && RemotePaths.IsValid(destination)
            && IsToken(destination.KeyType) && IsToken(destination.HostKeyAlgorithm)
            && (destination.HostKeyFingerprint is null || IsFingerprint(destination.HostKeyFingerprint))
            && (destination.HostKeyServer is null || (destination.HostKeyServer.Length <= 259 &&
                destination.HostKeyServer.All(character => character > ' ' && character <= '~')));
    }

    private static bool IsValidList(IReadOnlyList<PublishDestination> list)
    {
        // Counting distinct ids detects repeats; for example, three entries where two share an id
        // give 2, not 3, and fail.
        return list.Count <= MaxDestinations && list.All(IsWellFormed) &&
            list.Select(destination => destination.Id).Distinct().Count() == list.Count;
    }

    private static bool IsToken(string? value)
    {
        // && binds tighter than ||, so null passes outright, while a non-null value needs 1 to 64
        // ASCII letters, digits, '-', '.' or '@'. An empty string fails.
        return value is null || value.Length is > 0 and <= 64 &&
            value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '@');
    }

    private static bool IsFingerprint(string value)
    {
        // Requires exactly the "SHA256:" prefix plus 43 letters, digits, '+' or '/', 50 characters
        // in all, so '=' padding is rejected.
        return value.Length == "SHA256:".Length + 43 && value.StartsWith("SHA256:", StringComparison.Ordinal) &&
            value["SHA256:".Length..].All(character => char.IsAsciiLetterOrDigit(character) || character is '+' or '/');
    }

    public static IReadOnlyList<PublishDestination> Deserialize(ReadOnlySpan<byte> utf8Json)
    {
        IReadOnlyList<PublishDestination> destinations;
        int version;
        return TryDeserialize(utf8Json, out destinations, out version) ? destinations : [];
    }
}

internal sealed class DestinationsDocument
{
    /// <summary>
    /// JsonRequired makes reading fail when "version" is absent, so this default only applies to
    /// documents built in code.
    /// </summary>
    [JsonPropertyName("version"), JsonRequired]
    public int Version { get; set; } = DestinationSerializer.CurrentVersion;

    [JsonPropertyName("destinations"), JsonRequired]
    public List<PublishDestination> Destinations { get; set; } = [];
}
