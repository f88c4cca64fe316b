/*
 * Builds a diagnostics upload request and turns the endpoint's reply into a fixed result code. The
 * endpoint is either the base address plus the "diagnostics" path or an assembly metadata value,
 * and a metadata value is accepted only as an absolute https URI without user info, query or
 * fragment. MetadataJson writes the JSON by hand, in a fixed member order and with its own string
 * escaping. CreateContent puts that JSON and the zip bytes into a multipart form body.
 * DiagnosticUploadResult keeps a reference only for a 201 reply and a retry delay only for 429 or
 * 503.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;

namespace ZalvaRa.Core.Diagnostics;

public static class DiagnosticUpload
{
    public const string RelativePath = "diagnostics";
    public const string EndpointMetadata = "ZalvaRa.DiagnosticsUrl";
    public const string ConsentTextId = "diagnostics-upload";
    public const string ConsentVersion = "1";
    public const int RetentionDays = 30;
    public const int MaxMessageLength = 2000;
    public const string SourceInstaller = "installer", SourceApp = "app", SourceService = "service";

    public static Uri EndpointOf(Uri baseAddress)
    {
        ArgumentNullException.ThrowIfNull(baseAddress);
        var value = baseAddress.AbsoluteUri;
        return new Uri(value.EndsWith("/", StringComparison.Ordinal)
            ? $"{value}{RelativePath}"
            : $"{value}/{RelativePath}");
    }

    public static Uri? ParseEndpoint(string? value)
    {
        // The value is trimmed first, and null, blank or relative input yields null.
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)) return null;
        return string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) && uri.Host.Length > 0 && uri.UserInfo.Length == 0
            && uri.Query.Length == 0 && uri.Fragment.Length == 0 ? uri : null;
    }

    /// <summary>
    /// Returns null when the endpoint metadata is absent or its value is unusable.
    /// </summary>
    public static Uri? ConfiguredEndpoint(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        foreach (var attribute in assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .Cast<AssemblyMetadataAttribute>())
        {
            // Keys are compared ordinally, and only the first matching attribute counts, so an
            // unusable first value returns null even if a later one would parse.
            if (attribute.Key == EndpointMetadata) return ParseEndpoint(attribute.Value);
        }
        return null;
    }

    /// <summary>
    /// Canonical, no-whitespace metadata part. The client message is redacted and truncated.
    /// </summary>
    public static string MetadataJson(DiagnosticMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        var json = new StringBuilder();
        json.Append('{');
        // Member order is fixed, and "source" is written first without a leading comma. A null
        // value is written as an empty string.
        Member(json, "source", metadata.Source, first: true);
        Member(json, "productVersion", metadata.ProductVersion);
        Member(json, "osVersion", metadata.OsVersion);
        Member(json, "architecture", metadata.Architecture);
        Member(json, "locale", metadata.Locale);
        // Converted to UTC and cut to whole seconds, so any fraction is dropped.
        Member(json, "clientTimestamp", metadata.ClientTimestamp.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        // Written as a bare number, and left out entirely when the code has no value.
        if (metadata.MsiErrorCode is { } msiErrorCode) json.Append(",\"msiErrorCode\":").Append(msiErrorCode.ToString(CultureInfo.InvariantCulture));
        var userMessage = metadata.UserMessage?.Trim();
        // A message that is blank after trimming is left out.
        if (!string.IsNullOrEmpty(userMessage))
        {
            var redacted = DiagnosticRedactor.Redact(userMessage);
            Member(json, "userMessage", redacted.Length <= MaxMessageLength ? redacted : redacted[..MaxMessageLength]);
        }
        // Consent and its text id and version are always written.
        json.Append(",\"consent\":true");
        Member(json, "consentTextId", ConsentTextId);
        Member(json, "consentVersion", ConsentVersion);
        json.Append('}');
        return json.ToString();
    }

    public static MultipartFormDataContent CreateContent(string metadataJson, byte[] archive)
    {
        // The exception names the first null argument.
        if (metadataJson == null || archive == null) throw new ArgumentNullException(metadataJson == null ? nameof(metadataJson) : nameof(archive));
        // The boundary is "vpnc-" plus 32 hex digits from a fresh GUID, so each call gets a
        // different one.
        var content = new MultipartFormDataContent("vpnc-" + Guid.NewGuid().ToString("N"));
        // The encoding emits no byte order mark in front of the JSON.
        var metadata = new StringContent(metadataJson, new UTF8Encoding(false), "application/json");
        content.Add(metadata, "metadata");
        var file = new ByteArrayContent(archive);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        content.Add(file, "archive", "diagnostics.zip");
        return content;
    }

    private static void Member(StringBuilder json, string name, string? value, bool first = false)
    {
        if (!first) json.Append(',');
        json.Append('"').Append(name).Append("\":");
        AppendString(json, value ?? string.Empty);
    }

    // Unpaired surrogates are replaced with U+FFFD; control characters and
    // line/paragraph separators are written as \u escapes.
    private static void AppendString(StringBuilder json, string value)
    {
        json.Append('"');
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            var unpairedSurrogate = char.IsHighSurrogate(c) ? i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1])
                : char.IsLowSurrogate(c) && (i == 0 || !char.IsHighSurrogate(value[i - 1]));
            // Other chars at or above 0x20, including non-ASCII, pass through unescaped.
            if (c == '"' || c == '\\') json.Append('\\').Append(c);
            else if (unpairedSurrogate) json.Append("\\ufffd");
            else if (c < 0x20 || c == 0x2028 || c == 0x2029) json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else json.Append(c);
        }
        json.Append('"');
    }
}

/// Outcomes are bounded codes, not server-provided free text.
public sealed class DiagnosticUploadResult
{
    public const string Sent = "diag_sent", TooLarge = "diag_too_large", Unsupported = "diag_unsupported",
        Invalid = "diag_invalid", RateLimited = "diag_rate_limited", Quota = "diag_quota",
        Certificate = "diag_certificate", Network = "diag_network", Failed = "diag_failed",
        Unavailable = "diag_unavailable";

    /// <summary>
    /// Matches a reference like DIAG-7K2Q-M9XT, where groups use digits and uppercase letters
    /// except I, L, O and U. Matching times out after one second.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _reference = new(
        "\"reference\"\\s*:\\s*\"(?<reference>DIAG-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4})\"",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    private DiagnosticUploadResult(string code, string? reference, int status, TimeSpan? retryAfter)
    {
        Code = code; Reference = reference; HttpStatus = status; RetryAfter = retryAfter;
    }
    public string Code { get; }
    /// Reference from the endpoint's reply; set only when Code is diag_sent.
    public string? Reference { get; }
    public int HttpStatus { get; }
    public TimeSpan? RetryAfter { get; }
    public bool Succeeded => Code == Sent;

    public static DiagnosticUploadResult FromResponse(int status, string? body, TimeSpan? retryAfter)
    {
        // A 201 reply without a matching reference becomes Failed, so a Sent result always carries
        // a reference. Retry-after is dropped on this path.
        if (status == 201)
        {
            var match = _reference.Match(body ?? string.Empty);
            return match.Success
                ? new DiagnosticUploadResult(Sent, match.Groups["reference"].Value, status, null)
                : new DiagnosticUploadResult(Failed, null, status, null);
        }
        // Other 2xx codes and any 5xx except 503 fall through to Failed.
        var code = status switch
        {
            413 => TooLarge,
            415 => Unsupported,
            422 => Invalid,
            429 => RateLimited,
            503 => Quota,
            400 or 401 or 403 => Certificate,
            _ => Failed
        };
        // For example, 429 keeps the given delay, while 413 discards it.
        return new DiagnosticUploadResult(code, null, status, code is RateLimited or Quota ? retryAfter : null);
    }

    /// <summary>
    /// Status 0 marks a result that has no HTTP reply behind it.
    /// </summary>
    public static DiagnosticUploadResult FromNetworkFailure() =>
        new(Network, null, 0, null);

    public static DiagnosticUploadResult NotAvailable() =>
        new(Unavailable, null, 0, null);
}
