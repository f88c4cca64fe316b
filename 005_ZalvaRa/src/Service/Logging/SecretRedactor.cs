using System.Text.RegularExpressions;

namespace ZalvaRa.Service.Logging;

/// <summary>
/// Masks secrets before a log line is written: tunnel private and preshared keys in WireGuard and
/// wg-quick configuration text, and the activation keys appearing next to them. Redaction is
/// logging hygiene, not enforcement, so the patterns bias toward masking more.
///
/// Key shapes: 44 base64 characters ending in <c>=</c> (Curve25519); assignments are matched on
/// the names <c>PrivateKey</c> and <c>PresharedKey</c>.
/// </summary>
public static partial class SecretRedactor
{
    public const string Mask = "****";

    public static string Redact(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Runs first so the key name survives. Later passes mask bare values, and a "****" value
        // matches none of them.
        var redacted = KeyAssignment().Replace(text, "${key}${separator}" + Mask);
        // Catches keys written without a PrivateKey or PresharedKey name.
        redacted = Base64Key().Replace(redacted, Mask);
        // The two identifier passes cannot overlap: groups of five never satisfy the four-group
        // pattern at word boundaries, and groups of four never satisfy the five-group pattern.
        redacted = InstallKey().Replace(redacted, Mask);
        return ActivationKey().Replace(redacted, Mask);
    }

    // Keys of configuration text: `PrivateKey = x`, `PrivateKey: "x"`. The key name and
    // its separator survive so the masked line still says what was there.
    [GeneratedRegex(
        @"(?<key>(?:Private|Preshared)\s*Key)(?<separator>\""?\s*[=:]\s*\""?)[^\s\"",;}]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 1000)]
    private static partial Regex KeyAssignment();

    // A key printed on its own (usage lines, JSON arrays, PowerShell strings). The end
    // anchor keeps a longer base64 run from being cut into a masked prefix plus an
    // unmasked remainder.
    [GeneratedRegex(@"(?<![A-Za-z0-9+/])[A-Za-z0-9+/]{42}[AEIMQUYcgkosw048]=(?![A-Za-z0-9+/=])", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Base64Key();

    // Activation keys: four groups of four alphanumeric characters.
    [GeneratedRegex(@"\b[0-9A-Za-z]{4}-[0-9A-Za-z]{4}-[0-9A-Za-z]{4}-[0-9A-Za-z]{4}\b", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ActivationKey();

    // Installation identifiers: five groups of five alphanumeric characters.
    [GeneratedRegex(@"\b[0-9A-Za-z]{5}(?:-[0-9A-Za-z]{5}){4}\b", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex InstallKey();
}
