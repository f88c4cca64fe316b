using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using ZalvaRa.Core.InstallKeys;

namespace ZalvaRa.Packaging.Enrollment;

/// <summary>
/// Admission of the portable configuration bound to one invocation.
/// </summary>
/// <remarks>
/// The most sensitive object the configurator carries — it is built to contain
/// credentials — so its text representation masks the secrets.
///
/// <para>
/// Every refusal is a stable code: an invalid document, an unknown version, an
/// address that differs from the installer's, a mismatch of the client
/// certificate fingerprint. Members the reader does not know are reported,
/// not refused.
/// </para>
/// </remarks>
public sealed class EnrollmentConfiguration
{
    /// <summary>Route segment appended to an API address that does not already end with it.</summary>
    public const string RoutesPath = "v1/vpn/";

    /// <summary>Largest accepted length of the API key and the account.</summary>
    public const int MaxApiKeyLength = 256;

    /// <summary>
    /// Content longer than 64 KiB is refused before parsing, bounding the work JsonDocument does.
    /// </summary>
    private const int MaxContentLength = 65536;

    /// <summary>
    /// Duplicate keys are rejected so a second "cle_api" or "url" cannot shadow the first; depth 16
    /// and no comments keep the accepted grammar narrow.
    /// </summary>
    private static readonly JsonDocumentOptions _jsonOptions = new JsonDocumentOptions
    {
        AllowDuplicateProperties = false,
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 16
    };

    private static readonly string[] _rootMembers = ["version", "application", "api", "authentification", "possibilites"];
    private static readonly string[] _apiMembers = ["url", "tenant", "portee"];
    private static readonly string[] _authenticationMembers = ["cle_api", "compte", "mot_de_passe", "certificat_client_sha256"];

    private EnrollmentConfiguration(string content)
    {
        Content = content;
    }

    /// <summary>Format version of the document.</summary>
    public int Version { get; private init; }

    /// <summary>Application label, dropped when it carries control characters.</summary>
    public string? Application { get; private init; }

    /// <summary>
    /// Contract of the configuration member <c>api.url</c>: an absolute HTTPS
    /// URL without user info, query or fragment, ending with a slash.
    /// </summary>
    public required Uri ApiUrl { get; init; }

    /// <summary>
    /// Routes base: <see cref="ApiUrl"/> itself when it already ends with
    /// <c>/v1/vpn/</c>, otherwise with <see cref="RoutesPath"/> appended.
    /// </summary>
    public Uri RoutesBase => RoutesBaseOf(ApiUrl);

    /// <summary>Tenant named by a version 1 document.</summary>
    public string? Tenant { get; private init; }

    /// <summary>Account the API key belongs to.</summary>
    public required string Account { get; init; }

    /// <summary>Capabilities offered by the envelope for <see cref="Scope"/>.</summary>
    public required ConfiguratorCapabilities Capabilities { get; init; }

    /// <summary>Scope of the configuration.</summary>
    public ConfiguratorScope Scope => Capabilities.Scope;

    internal string ApiKey { get; private init; } = string.Empty;

    internal string? Password { get; private init; }

    internal string Content { get; }

    /// <summary>
    /// Reads and admits <paramref name="content"/>.
    /// </summary>
    /// <returns><see langword="null"/> when admitted; otherwise the refusal code.</returns>
    public static string? TryRead(string? content, string? certificateFingerprint, Uri pinnedRoutesBase,
        [NotNullWhen(false)] out EnrollmentConfiguration? configuration, out IReadOnlyList<string> unknownMembers)
    {
        configuration = null;
        List<string> unknown = [];
        unknownMembers = unknown;
        if (string.IsNullOrEmpty(content) || content.Length > MaxContentLength)
        {
            return "configuration_invalid";
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(content, _jsonOptions);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return "configuration_invalid";
            }

            // Unknown members are collected but never refuse the document; the list is still
            // returned on refusals after this point.
            Unknown(root, _rootMembers, string.Empty, unknown);
            if (!root.TryGetProperty("version", out JsonElement versionElement)
                || !versionElement.TryGetInt32(out int version))
            {
                return "configuration_invalid";
            }

            // A version above 2 gets its own code so a newer file is distinguishable from a
            // malformed one; zero and negatives fall to configuration_invalid below.
            if (version > 2)
            {
                return "configuration_version_unsupported";
            }

            if (version < 1
                || !TryObject(root, "api", out JsonElement api)
                || !TryObject(root, "authentification", out JsonElement authentication))
            {
                return "configuration_invalid";
            }

            Unknown(api, _apiMembers, "api.", unknown);
            Unknown(authentication, _authenticationMembers, "authentification.", unknown);
            // Text returns null for absent, empty, non-string or over-long members, so one null
            // check covers all those cases.
            Uri? apiUrl = ApiAddress(Text(api, "url", 2048));
            string? apiKey = Text(authentication, "cle_api", MaxApiKeyLength);
            string? account = Text(authentication, "compte", MaxApiKeyLength);
            if (apiUrl is null || apiKey is null || !IsApiKey(apiKey) || account is null || HasControl(account))
            {
                return "configuration_invalid";
            }

            if (!ApiAddressPin.Matches(RoutesBaseOf(apiUrl), pinnedRoutesBase))
            {
                return "configuration_api_address_refused";
            }

            // The fingerprint is checked only after the address pin, so a file for another API
            // reports the address refusal first.
            if (!TryFingerprint(authentication, certificateFingerprint, out string? error))
            {
                return error;
            }

            string? password = Text(authentication, "mot_de_passe", 512);
            string? tenant = null;
            ConfiguratorScope scope;
            if (version == 1)
            {
                tenant = Text(api, "tenant", 128);
                // Version 1 always names a tenant and a password and must not carry portee; its
                // scope is fixed to Tenant.
                if (tenant is null || !IsTenantId(tenant) || password is null || !IsAbsent(api, "portee"))
                {
                    return "configuration_invalid";
                }

                scope = ConfiguratorScope.Tenant;
            }
            else
            {
                scope = Text(api, "portee", 16) switch
                {
                    "global" => ConfiguratorScope.Global,
                    "tenants" => ConfiguratorScope.Tenants,
                    _ => ConfiguratorScope.None
                };
                // Version 2 needs portee "global" or "tenants" and must not carry mot_de_passe; a
                // JSON null counts as absent.
                if (scope == ConfiguratorScope.None || !IsAbsent(authentication, "mot_de_passe"))
                {
                    return "configuration_invalid";
                }
            }

            // A missing possibilites leaves a default element, which CapabilityMap.Build treats as
            // granting nothing.
            JsonElement possibilities = root.TryGetProperty("possibilites", out JsonElement found) ? found : default;
            string? application = Text(root, "application", 128);
            configuration = new EnrollmentConfiguration(content)
            {
                Version = version,
                Application = application is not null && !HasControl(application) ? application : null,
                ApiUrl = apiUrl,
                Tenant = tenant,
                Account = account,
                ApiKey = apiKey,
                Password = password,
                Capabilities = CapabilityMap.Build(possibilities, scope)
            };
            return null;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException
                                              or InvalidOperationException)
        {
            return "configuration_invalid";
        }
    }

    /// <summary>Whether <paramref name="value"/> is 1 to 128 ASCII letters, digits, '-', '.' or '_'.</summary>
    public static bool IsTenantId(string? value)
    {
        return value is { Length: > 0 and <= 128 }
            && value.All(static character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    }

    /// <summary>Redacted representation: no key, no password.</summary>
    public override string ToString()
    {
        return $"EnrollmentConfiguration {{ Version = {Version}, Scope = {Scope}, ApiKey = ****, Password = **** }}";
    }

    private static bool TryFingerprint(JsonElement authentication, string? expected,
        [NotNullWhen(false)] out string? error)
    {
        error = null;
        // Without a fingerprint member (or with null) no certificate check applies and admission
        // continues.
        if (IsAbsent(authentication, "certificat_client_sha256"))
        {
            return true;
        }

        string? fingerprint = Text(authentication, "certificat_client_sha256", EnrollmentProof.FingerprintLength);
        if (fingerprint is null || !EnrollmentProof.IsFingerprint(fingerprint))
        {
            error = "configuration_invalid";
            return false;
        }

        // Ordinal comparison: a fingerprint differing only in letter case counts as a mismatch,
        // and a null expected value never matches.
        if (!string.Equals(fingerprint, expected, StringComparison.Ordinal))
        {
            error = "configuration_certificate_mismatch";
            return false;
        }

        return true;
    }

    private static Uri RoutesBaseOf(Uri apiUrl)
    {
        return apiUrl.AbsolutePath.EndsWith("/v1/vpn/", StringComparison.Ordinal)
            ? apiUrl
            : new Uri(apiUrl, RoutesPath);
    }

    private static Uri? ApiAddress(string? text)
    {
        if (text is null
            || !Uri.TryCreate(text, UriKind.Absolute, out Uri? address)
            || !string.Equals(address.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || address.UserInfo.Length > 0
            || address.Query.Length > 0
            || address.Fragment.Length > 0)
        {
            return null;
        }

        return address.AbsolutePath.EndsWith('/') ? address : new Uri(address.AbsoluteUri + "/");
    }

    private static bool IsApiKey(string value)
    {
        return value.StartsWith("vpnk_", StringComparison.Ordinal)
            && value.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    }

    private static bool HasControl(string value)
    {
        return value.Any(char.IsControl);
    }

    private static bool TryObject(JsonElement parent, string name, out JsonElement value)
    {
        return parent.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Object;
    }

    private static bool IsAbsent(JsonElement parent, string name)
    {
        return !parent.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null;
    }

    /// <summary>
    /// A value longer than maxLength reads as absent, not truncated.
    /// </summary>
    private static string? Text(JsonElement parent, string name, int maxLength)
    {
        if (parent.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 } text
            && text.Length <= maxLength)
        {
            return text;
        }

        return null;
    }

    // Reports members outside the known list; a name that is too long or not plain is reported as '?'.
    private static void Unknown(JsonElement element, string[] known, string prefix, List<string> unknown)
    {
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (known.Contains(property.Name, StringComparer.Ordinal))
            {
                continue;
            }

            // Names over 64 characters or outside [A-Za-z0-9_] are reported as "?" so the list
            // never echoes arbitrary input.
            unknown.Add(property.Name.Length > 64
                        || !property.Name.All(static character => char.IsAsciiLetterOrDigit(character) || character == '_')
                ? prefix + "?"
                : prefix + property.Name);
        }
    }
}
