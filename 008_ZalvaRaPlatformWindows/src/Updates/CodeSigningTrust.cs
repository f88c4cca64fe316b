using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// The code-signing trust decision of the updater: which authorities an update package may be signed by,
/// and which publisher it must then be, by pinned key hashes rather than by bare names.
/// </summary>
public sealed partial class CodeSigningTrust
{
    /// <summary>The name of the assembly's embedded JSON description.</summary>
    public const string ManifestResource = "ZalvaRa.UpdateTrust.json";

    /// <summary>The prefix of the embedded certificate resources the description references by file name.</summary>
    public const string CertificatePrefix = "ZalvaRa.UpdateTrust/";

    /// <summary>The wire format understood by this reader and written by the build.</summary>
    public const int CurrentFormatVersion = 2;

    /// <summary>
    /// Bounds each embedded resource before it is read into memory; a larger or empty one is
    /// refused as malformed rather than truncated.
    /// </summary>
    private const int MaxResourceBytes = 64 * 1024;
    private static readonly HashSet<string> _rootMembers = new(StringComparer.Ordinal)
    {
        "formatVersion", "description", "roots", "intermediates", "publishers",
    };

    /// <summary>
    /// Format 1 knows only the issuer pin, so a chain, root or EKU member in an older description
    /// is refused as unknown rather than read.
    /// </summary>
    private static readonly HashSet<string> _publisherMembersV1 = new(StringComparer.Ordinal)
    {
        "name", "subject", "issuerKeySha256",
    };

    private static readonly HashSet<string> _publisherMembersV2 = new(StringComparer.Ordinal)
    {
        "name", "subject", "issuerKeySha256", "chainKeySha256", "rootKeySha256", "requiredEku",
    };

    /// <summary>Creates a trust decision from its already parsed constituents. The collections are copied.</summary>
    public CodeSigningTrust(
        IEnumerable<X509Certificate2> roots, IEnumerable<X509Certificate2> intermediates,
        IEnumerable<CodeSigningPublisher> publishers)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(intermediates);
        ArgumentNullException.ThrowIfNull(publishers);
        // Copying into new lists means later changes to the caller's collections cannot alter a
        // decision already made.
        Roots = [.. roots];
        Intermediates = [.. intermediates];
        Publishers = [.. publishers];
    }

    /// <summary>The trusted roots that are safe to offer to the signature check.</summary>
    public IReadOnlyList<X509Certificate2> Roots { get; }

    /// <summary>Issuing CAs that are safe to offer to the chain build; transferred to terminate the chain locally.</summary>
    public IReadOnlyList<X509Certificate2> Intermediates { get; }

    /// <summary>Key-pinned publishers, in the order they were declared.</summary>
    public IReadOnlyList<CodeSigningPublisher> Publishers { get; }

    /// <summary>True when there is something to enforce.</summary>
    public bool IsConfigured => Roots.Count > 0 && Publishers.Count > 0;

    /// <summary>A trust decision that enforces nothing, because no signing key was configured at build time.</summary>
    public static CodeSigningTrust None { get; } = new([], [], []);

    /// <summary>The base64 SHA-256 hash of the certificate's SubjectPublicKeyInfo.</summary>
    public static string KeyPinOf(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Reads the description from the assembly; decodes the embedded certificates and enforces every bound.</summary>
    /// <exception cref="InvalidDataException">The description or a certificate is malformed, oversized or mismatches.</exception>
    public static CodeSigningTrust Load(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var manifest = ReadResource(assembly, ManifestResource);
        // A missing description is not an error: it yields None, which enforces nothing. A present
        // but malformed one throws instead.
        return manifest is null ? None : Parse(manifest, Certificate);
        byte[]? Certificate(string name) => ReadResource(assembly, CertificatePrefix + name);
    }

    /// <summary>Reads a description, fetching each certificate it names through <paramref name="readCertificate"/>.</summary>
    /// <exception cref="InvalidDataException">The description or a certificate is malformed, or its format is newer than this reader.</exception>
    private static CodeSigningTrust Parse(byte[] manifest, Func<string, byte[]?> readCertificate)
    {
        try
        {
            using var document = JsonDocument.Parse(manifest);
            var root = document.RootElement;
            RefuseUnknownMembers(root, _rootMembers, "the description");
            var version = root.GetProperty("formatVersion").GetInt32();
            if (version > CurrentFormatVersion)
            {
                throw new InvalidDataException($"The description format {version} is newer than this build.");
            }

            var publishers = root.TryGetProperty("publishers", out var list)
                ? list.EnumerateArray().Select(publisher => ReadPublisher(publisher, version)).ToList()
                : [];
            return new CodeSigningTrust(
                ReadCertificates(readCertificate, root, "roots"),
                ReadCertificates(readCertificate, root, "intermediates"),
                publishers);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException or CryptographicException)
        {
            throw new InvalidDataException("The code signing trust description is malformed.", exception);
        }
    }

    private static CodeSigningPublisher ReadPublisher(JsonElement publisher, int version)
    {
        // Any version below the current one is read with the format 1 member set, including zero
        // or negative values.
        RefuseUnknownMembers(publisher, version < CodeSigningTrust.CurrentFormatVersion ? _publisherMembersV1 : _publisherMembersV2, "a publisher");
        var subject = publisher.GetProperty("subject").GetString() ?? throw new InvalidDataException("A publisher has no subject.");
        if (!SubjectNames.TryParse(subject, out _))
        {
            throw new InvalidDataException("The subject of a publisher is not a distinguished name.");
        }

        // A missing name falls back to the subject, so every publisher has a label for messages.
        // Absent pin members become empty lists, not null.
        var record = new CodeSigningPublisher(
            publisher.GetProperty("name").GetString() ?? subject, subject, ReadPins(publisher, "issuerKeySha256"))
        {
            ChainKeySha256 = ReadPins(publisher, "chainKeySha256"),
            RootKeySha256 = ReadPins(publisher, "rootKeySha256"),
            RequiredEku = ReadStrings(publisher, "requiredEku", IsOid, "OID"),
        };
        // At least one pin of some kind is required, so a publisher can never be accepted by
        // subject name alone.
        if (!record.PinsAKey)
        {
            throw new InvalidDataException($"The publisher {record.Name} pins no key of its chain.");
        }

        return record;
    }

    private static List<string> ReadPins(JsonElement publisher, string member) =>
        ReadStrings(publisher, member, IsKeyPin, "key pin");

    private static List<string> ReadStrings(JsonElement publisher, string member, Func<string, bool> isValid, string kind)
    {
        var values = new List<string>();
        // An absent member is treated as an empty list; a present member that is not an array
        // throws from EnumerateArray.
        if (!publisher.TryGetProperty(member, out var array))
        {
            return values;
        }

        foreach (var item in array.EnumerateArray())
        {
            var pin = item.GetString() ?? throw new InvalidDataException($"A {kind} is null.");
            if (!isValid(pin))
            {
                throw new InvalidDataException($"Invalid {kind} in {member}.");
            }

            values.Add(pin);
        }

        return values;
    }

    private static bool IsKeyPin(string value)
    {
        // 35 bytes leaves room for any base64 text that could decode to about 32 bytes, so an
        // overlong value fails the decode instead of overrunning; only exactly 32 decoded bytes,
        // one SHA-256 hash, count as a pin.
        Span<byte> buffer = stackalloc byte[35];
        return Convert.TryFromBase64String(value, buffer, out var written) && written == SHA256.HashSizeInBytes;
    }

    private static bool IsOid(string value)
    {
        // Strict by construction: digits only, so no whitespace and no sign.
        var arcs = value.Split('.');
        // At least two arcs of 1 to 20 digits, e.g. "1.3.6.1.5.5.7.3.3"; "1", "1..2" and "1. 2"
        // are all refused.
        return arcs.Length >= 2 && arcs.All(static arc =>
            arc.Length is > 0 and <= 20 && arc.All(char.IsAsciiDigit));
    }

    private static void RefuseUnknownMembers(JsonElement element, HashSet<string> known, string where)
    {
        foreach (var member in element.EnumerateObject())
        {
            if (!known.Contains(member.Name))
            {
                throw new InvalidDataException($"Unknown member {member.Name} in {where}.");
            }
        }
    }

    private static List<X509Certificate2> ReadCertificates(Func<string, byte[]?> readCertificate, JsonElement root, string member)
    {
        var result = new List<X509Certificate2>();
        if (!root.TryGetProperty(member, out var list))
        {
            return result;
        }

        foreach (var item in list.EnumerateArray())
        {
            var file = item.GetString() ?? throw new InvalidDataException("A certificate name is null.");
            var bytes = readCertificate(file)
                        ?? throw new InvalidDataException($"The certificate {file} is not embedded.");
            // A certificate whose bytes do not decode throws CryptographicException here, which is
            // not InvalidDataException.
            result.Add(X509CertificateLoader.LoadCertificate(bytes));
        }

        return result;
    }

    /// <exception cref="InvalidDataException">The resource is empty or exceeds the size bound.</exception>
    private static byte[]? ReadResource(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name);
        if (stream is null)
        {
            return null;
        }

        // Length is read before any byte, so the 64 KiB limit holds without buffering an oversized
        // resource.
        if (stream.Length > MaxResourceBytes || stream.Length == 0)
        {
            throw new InvalidDataException($"The embedded resource {name} has an invalid size.");
        }

        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
