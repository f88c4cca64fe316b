using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Core.Device;

/// <summary>
/// Optional, device-owned texts returned by the first successful activation.
/// Each value is validated before it is exposed, and malformed fields are
/// omitted independently.
/// </summary>
public sealed partial class DeviceWelcome
{
    /// <summary>Longest accepted first name.</summary>
    public const int MaxFirstNameLength = 64;

    /// <summary>Longest accepted organisation or default tunnel name.</summary>
    public const int MaxNameLength = 128;

    /// <summary>Longest accepted message.</summary>
    public const int MaxMessageLength = 1024;

    /// <summary>Longest accepted support e-mail address.</summary>
    public const int MaxEmailLength = 254;

    /// <summary>Longest accepted support telephone number.</summary>
    public const int MaxPhoneLength = 32;

    /// <summary>Longest accepted support address.</summary>
    public const int MaxUrlLength = 2048;

    /// <summary>Longest accepted language tag.</summary>
    public const int MaxLanguageLength = 16;

    /// <summary>
    /// Instances come only from Read, so every exposed value has passed its own length and shape
    /// checks.
    /// </summary>
    private DeviceWelcome()
    {
    }

    /// <summary>First name only. Never a surname.</summary>
    public string? FirstName { get; private init; }

    /// <summary>The organisation this device is enrolled with.</summary>
    public string? Organization { get; private init; }

    /// <summary>The device's own name.</summary>
    public string? Device { get; private init; }

    /// <summary>Language tag describing every carried text.</summary>
    public string? Language { get; private init; }

    /// <summary>Support e-mail address.</summary>
    public string? SupportEmail { get; private init; }

    /// <summary>Support telephone.</summary>
    public string? SupportPhone { get; private init; }

    /// <summary>Support address, HTTPS only.</summary>
    public string? SupportUrl { get; private init; }

    /// <summary>Default tunnel name.</summary>
    public string? ProfileName { get; private init; }

    /// <summary>The greeting itself.</summary>
    public string? Message { get; private init; }

    /// <summary>
    /// The server's tunnel names together with their display names.
    /// </summary>
    public IReadOnlyList<TunnelLabel>? Tunnels { get; private init; }

    /// <summary>
    /// Reads the welcome block of an answer, omitting every malformed field
    /// independently. Null when there is no block at all.
    /// </summary>
    public static DeviceWelcome? Read(JsonElement element)
    {
        // Anything but a JSON object counts as no block at all, so callers see null rather than an
        // empty welcome.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Each field is checked on its own, so one malformed value leaves the others in place.
        return new DeviceWelcome
        {
            FirstName = Text(element, "firstName", MaxFirstNameLength),
            Organization = Text(element, "organization", MaxNameLength),
            Device = Text(element, "device", MaxNameLength),
            Language = Matching(Text(element, "language", MaxLanguageLength), LanguagePattern()),
            SupportEmail = Matching(Text(element, "supportEmail", MaxEmailLength), EmailPattern()),
            SupportPhone = Matching(Text(element, "supportPhone", MaxPhoneLength), PhonePattern()),
            SupportUrl = HttpsAddress(Text(element, "supportUrl", MaxUrlLength)),
            ProfileName = Text(element, "profileName", MaxNameLength),
            Message = Text(element, "message", MaxMessageLength),
            Tunnels = TunnelLabels(element),
        };
    }

    /// <summary>Nothing of a device identity is returned; the instance is just a marker.</summary>
    public override string ToString() => "****";

    /// <summary>
    /// Whether every character is displayable. Line and paragraph separator,
    /// control, format, surrogate, private-use, unassigned and replacement
    /// characters are refused.
    /// </summary>
    public static bool IsDisplayable(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Runes are checked rather than chars, so a valid surrogate pair is judged by the
        // character it forms, and a lone surrogate is refused.
        foreach (var rune in text.EnumerateRunes())
        {
            // A replacement character usually means text was already damaged in decoding, so it is
            // refused like an unassigned one.
            if (rune == Rune.ReplacementChar)
            {
                return false;
            }

            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Control
                or UnicodeCategory.Format
                or UnicodeCategory.Surrogate
                or UnicodeCategory.PrivateUse
                or UnicodeCategory.OtherNotAssigned)
            {
                return false;
            }
        }

        return true;
    }

    private static string? Text(JsonElement element, string name, int maxLength)
    {
        // A missing property or a number, null or object in its place is treated as absent, not as
        // an error.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? text;
        try
        {
            text = value.GetString()?.Trim();
        }
        catch (InvalidOperationException)
        {
            // GetString throws on a string that cannot be transcoded, which is treated as a
            // malformed field.
            return null;
        }

        // The length limit applies after trimming, so surrounding whitespace does not count
        // against it, and an all-blank value becomes null.
        return text is { Length: > 0 } && text.Length <= maxLength && IsDisplayable(text) ? text : null;
    }

    /// <summary>
    /// The carried tunnel labels, at most <see cref="ManagedTunnelLabel.MaxTunnels"/> entries.
    /// Only entries with a GUID id, a name and a display name are kept, and the list is validated
    /// as a whole.
    /// </summary>
    private static IReadOnlyList<TunnelLabel>? TunnelLabels(JsonElement element)
    {
        // The entry cap is ManagedTunnelLabel.MaxTunnels, 64, and an array longer than that
        // drops the whole list rather than cutting it short.
        if (!element.TryGetProperty("tunnels", out var value)
            || value.ValueKind != JsonValueKind.Array
            || value.GetArrayLength() > ManagedTunnelLabel.MaxTunnels)
        {
            return null;
        }

        var carried = new List<(string, string)>();
        foreach (var entry in value.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // The id is only checked for GUID form and is not kept in the result.
            var id = Text(entry, "id", MaxNameLength);
            if (id is null || !Guid.TryParse(id, out _))
            {
                continue;
            }

            var name = Text(entry, "nom", MaxNameLength);
            // The display name is read only when a name exists, so a non-null display implies a
            // non-null name.
            var display = name is null ? null : Text(entry, "nomAffiche", MaxNameLength);
            if (display is not null)
            {
                carried.Add((name!, display));
            }
        }

        return ManagedTunnelLabel.ValidateList(carried);
    }

    private static string? Matching(string? text, Regex pattern) =>
        text is not null && pattern.IsMatch(text) ? text : null;

    private static string? HttpsAddress(string? text)
    {
        // Only absolute https addresses with a host and no user-info part are kept; the original
        // text is returned, not a normalised form.
        if (text is null
            || !Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || uri.Host.Length == 0
            || uri.UserInfo.Length > 0)
        {
            return null;
        }

        return text;
    }

    /// <summary>Language tag, for example <c>fr-CA</c>.</summary>
    [GeneratedRegex("^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex LanguagePattern();

    /// <summary>One local part, an at sign, and a dotted domain.</summary>
    [GeneratedRegex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex EmailPattern();

    /// <summary>A telephone number with separators tolerated for display.</summary>
    [GeneratedRegex(@"^\+?[0-9][0-9 ().\-]{3,}$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex PhonePattern();
}
