using System.Buffers;
using System.Globalization;
using System.Text;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// Whether a string can be a tunnel's display name, and how two spellings compare as one.
/// </summary>
/// <remarks>
/// Contrast <see cref="TunnelName"/>: the name sits in the path and takes only its narrow
/// set; the display name is only ever the string a list shows, so it takes printable
/// Unicode, up to <see cref="MaxLength"/> characters, and is compared without regard to
/// case. Characters that let one string read as another are not allowed in it, and the
/// string is held to a Unicode normalisation.
/// </remarks>
public static class TunnelDisplayName
{
    /// <summary>The longest name, in characters, that the list still shows whole.</summary>
    public const int MaxLength = 64;

    /// <summary>The zero-width joiner, the one format character a name can have cause for.</summary>
    private const int ZeroWidthJoiner = 0x200D;

    /// <summary>How two display-name spellings compare: ordinal, ignoring case.</summary>
    public static StringComparer Comparer { get; } = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// The string trimmed and in Unicode normalisation form C. A string that does not
    /// normalise at all - one holding a surrogate out of place - is returned trimmed as it
    /// stands, and the validity check refuses it.
    /// </summary>
    public static string Normalize(string? value)
    {
        // Null is treated as empty, which IsValid then refuses.
        if (value is null)
        {
            return string.Empty;
        }

        // Normalize throws ArgumentException on ill-formed UTF-16, such as a lone surrogate.
        try
        {
            return value.Normalize(NormalizationForm.FormC).Trim();
        }
        catch (ArgumentException)
        {
            // The unnormalised text is kept so that IsValid can find the bad surrogate and refuse
            // it.
            return value.Trim();
        }
    }

    /// <summary>
    /// Whether <paramref name="value"/> can be saved as a display name, after the clean-up
    /// <see cref="Normalize"/> makes.
    /// </summary>
    public static bool IsValid(string? value)
    {
        var name = Normalize(value);
        // A name that is empty after trimming is refused.
        if (name.Length == 0)
        {
            return false;
        }

        // The limit counts code points rather than UTF-16 units, so a name of 64 emoji is still
        // within it.
        var characters = 0;
        for (var position = 0; position < name.Length;)
        {
            // A lone surrogate fails to decode here, which refuses a string that could not be
            // normalised.
            if (Rune.DecodeFromUtf16(name.AsSpan(position), out var rune, out var consumed) != OperationStatus.Done)
            {
                return false;
            }
            // The count rises before the comparison, so the 65th character fails.
            if (!IsAllowed(rune) || ++characters > MaxLength)
            {
                return false;
            }
            position += consumed;
        }
        return true;
    }

    /// <summary>
    /// Whether two display names are one: by the comparison the list sorts and looks up by.
    /// </summary>
    public static bool AreSame(string? first, string? second) => Comparer.Equals(Normalize(first), Normalize(second));

    /// <summary>
    /// One character of printable text.
    /// </summary>
    /// <remarks>
    /// Direction overrides and isolates and the line and paragraph separators are refused
    /// first; the zero-width joiner and the text and emoji variation selectors are allowed;
    /// the other default-ignorable code points, which have no width and no glyph, are refused.
    /// Everything else is judged by its category, read per decoded code point, so a character
    /// above the Basic Multilingual Plane counts as one.
    /// </remarks>
    private static bool IsAllowed(Rune rune)
    {
        var value = rune.Value;
        // Direction overrides, isolates and the line and paragraph separators are refused before
        // anything else.
        if (value is >= 0x202A and <= 0x202E or >= 0x2066 and <= 0x2069 or 0x2028 or 0x2029)
        {
            return false;
        }

        // These are let through early; the joiner would otherwise fail the range check below.
        if (value == ZeroWidthJoiner || value is 0xFE0E or 0xFE0F)
        {
            return true;
        }

        // Default-ignorable code points that have no width; the variation selectors here are only
        // reached when they are neither FE0E nor FE0F.
        if (value is 0x00AD or 0x034F or 0x061C or 0x115F or 0x1160 or 0x17B4 or 0x17B5
            or >= 0x180B and <= 0x180F
            or >= 0x200B and <= 0x200F
            or >= 0x2060 and <= 0x206F
            or 0x2800 or 0x3164
            or >= 0xFE00 and <= 0xFE0F
            or 0xFEFF or 0xFFA0
            or >= 0xFFF0 and <= 0xFFF8
            or >= 0x1BCA0 and <= 0x1BCA3
            or >= 0x1D173 and <= 0x1D17A
            or >= 0xE0000 and <= 0xE0FFF)
        {
            return false;
        }

        // A Format character other than the joiner is refused by its category.
        return Rune.GetUnicodeCategory(rune) switch
        {
            UnicodeCategory.Control => false,
            UnicodeCategory.Format => value == ZeroWidthJoiner,
            UnicodeCategory.LineSeparator => false,
            UnicodeCategory.ParagraphSeparator => false,
            UnicodeCategory.Surrogate => false,
            _ => true,
        };
    }
}
