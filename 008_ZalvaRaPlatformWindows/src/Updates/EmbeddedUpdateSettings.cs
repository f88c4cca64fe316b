using System.Reflection;
using ZalvaRa.Core.Updates;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// The update settings embedded in the service assembly: its <see cref="AssemblyMetadataAttribute"/> entries,
/// the verification-key resource and the code-signing trust.
/// </summary>
public sealed class EmbeddedUpdateSettings
{
    /// <summary>The name of the optional embedded verification-key resource.</summary>
    public const string KeysResource = "ZalvaRa.UpdateKeys.txt";
    private const string MetadataPrefix = "ZalvaRa.";

    private EmbeddedUpdateSettings(
        Uri? baseUrl, IReadOnlyList<string> extraHosts, IReadOnlyList<UpdateSigningKey> keys,
        bool keysInvalid, CodeSigningTrust trust, bool allowUnsigned, string? vendor)
    {
        BaseUrl = baseUrl;
        ExtraHosts = extraHosts;
        Keys = keys;
        KeysInvalid = keysInvalid;
        Trust = trust;
        AllowUnsignedPackages = allowUnsigned;
        Vendor = vendor;
    }

    /// <summary>The manifest endpoint's <c>https</c> base; null when absent or not <c>https</c>.</summary>
    public Uri? BaseUrl { get; }

    /// <summary>Further hosts accepted besides <see cref="BaseUrl"/>'s host.</summary>
    public IReadOnlyList<string> ExtraHosts { get; }

    /// <summary>The public keys able to verify a manifest; may be empty.</summary>
    public IReadOnlyList<UpdateSigningKey> Keys { get; }

    /// <summary>True when an embedded key list exists but cannot be trusted; an update must then refuse, not go keyless.</summary>
    public bool KeysInvalid { get; }

    /// <summary>The publisher identities, root certificates and pinned keys every update package's signature must chain to.</summary>
    public CodeSigningTrust Trust { get; }

    /// <summary>Whether packages whose signature does not verify may still be upgraded.</summary>
    public bool AllowUnsignedPackages { get; }

    /// <summary>The SOFTWARE subkey the service is registered under; null when not embedded.</summary>
    public string? Vendor { get; }

    /// <summary>Reads the metadata and the embedded key resource from <paramref name="assembly"/> (normally the entry assembly).</summary>
    public static EmbeddedUpdateSettings Load(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => attribute.Key.StartsWith(MetadataPrefix, StringComparison.Ordinal))
            .GroupBy(attribute => attribute.Key, StringComparer.Ordinal)
            // An immediate ToDictionary would throw ArgumentException on a doubled key, turning a duplicated
            // entry into a service that cannot start. The last declaration wins.
            .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);
        // A base URL that is not https is dropped to null rather than failing the load.
        Uri? baseUrl = Metadata(metadata, "UpdateBaseUrl") is { } url && UpdateUrls.TryParseHttps(url, out var parsed) ? parsed : null;
        // Hosts may be separated by ';' or ','; blank entries and surrounding spaces vanish, so
        // "a.example; ,b.example" yields two hosts.
        var extraHosts = (Metadata(metadata, "UpdateAllowedHosts") ?? string.Empty)
            .Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        using var resource = assembly.GetManifestResourceStream(KeysResource);
        // The stream is null when no key resource is embedded, which counts as valid with no keys.
        var keysInvalid = !TryReadKeys(resource, out var keys);
        bool trustInvalid;
        CodeSigningTrust trust;
        try
        {
            trust = CodeSigningTrust.Load(assembly);
            trustInvalid = false;
        }
        catch (InvalidDataException)
        {
            // A packaging mistake must disable the update, not strand the service without any update path.
            trust = CodeSigningTrust.None;
            trustInvalid = true;
        }

        // Invalid keys and invalid trust share one flag, so either one makes the update refuse.
        return new(
            baseUrl,
            extraHosts,
            keys,
            keysInvalid || trustInvalid,
            trust,
            string.Equals(Metadata(metadata, "AllowUnsignedUpdates"), "true", StringComparison.Ordinal),
            Metadata(metadata, "Vendor"));
    }

    /// <summary>
    /// Parses the embedded key list, refusing an oversized one. <paramref name="keys"/> is empty when nothing is embedded.
    /// </summary>
    /// <param name="stream">The raw key resource, or null when it is not embedded.</param>
    public static bool TryReadKeys(Stream? stream, out IReadOnlyList<UpdateSigningKey> keys)
    {
        keys = [];
        // An embedded but empty resource is read as no keys, the same as an absent one.
        if (stream is null || stream.Length == 0)
        {
            return true;
        }

        // Refused by size before reading, so the text is never buffered beyond this bound.
        if (stream.Length > UpdateSigningKey.MaxListBytes)
        {
            return false;
        }

        using var reader = new StreamReader(stream, System.Text.Encoding.ASCII);
        return UpdateSigningKey.TryParseList(reader.ReadToEnd(), out keys);
    }

    private static string? Metadata(IReadOnlyDictionary<string, string?> metadata, string name) =>
        metadata.TryGetValue(MetadataPrefix + name, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}
