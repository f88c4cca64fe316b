using System.Globalization;
using System.Text;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// Whether shown tunnel names can be mistaken for one another.
/// </summary>
/// <remarks>
/// Two names look alike when they reduce to the same skeleton: compatibility-decomposed, marks
/// and invisible characters dropped, lower-cased, and the letters of other scripts that are drawn
/// like Latin ones (and the digits drawn like letters) folded onto them. A name mixes scripts when
/// its letters come from more than one of the scripts whose letters pass for Latin ones.
/// </remarks>
public static class TunnelNameLookAlikes
{
    /// <summary>Whether <paramref name="first"/> and <paramref name="second"/> read as the same name.</summary>
    public static bool LookAlike(string? first, string? second)
        => first is not null && second is not null
            && string.Equals(Skeleton(first), Skeleton(second), StringComparison.Ordinal);

    /// <summary>Whether the letters of <paramref name="value"/> come from more than one confusable script.</summary>
    public static bool MixesScripts(string? value)
    {
        if (value is null)
        {
            return false;
        }

        string? found = null;
        foreach (var rune in value.EnumerateRunes())
        {
            if (!Rune.IsLetter(rune) || ScriptOf(rune.Value) is not { } script)
            {
                continue;
            }
            if (found is not null && found != script)
            {
                return true;
            }
            found = script;
        }
        return false;
    }

    /// <summary>The form two names are compared in.</summary>
    internal static string Skeleton(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var rune in TunnelDisplayName.Normalize(value).Normalize(NormalizationForm.FormKD).EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            // Marks and invisible characters add nothing a reader sees.
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Format
                || rune.Value is >= 0xFE00 and <= 0xFE0F)
            {
                continue;
            }

            var lower = Rune.ToLowerInvariant(rune);
            if (lower.IsBmp && _confusables.TryGetValue((char)lower.Value, out var latin))
            {
                builder.Append(latin);
            }
            else
            {
                builder.Append(lower.ToString());
            }
        }

        return builder.ToString();
    }

    private static string? ScriptOf(int value) => value switch
    {
        <= 0x024F or >= 0x1E00 and <= 0x1EFF or >= 0x2C60 and <= 0x2C7F or >= 0xA720 and <= 0xA7FF
            or >= 0xFF21 and <= 0xFF5A => "Latin",
        >= 0x0370 and <= 0x03FF or >= 0x1F00 and <= 0x1FFF => "Greek",
        >= 0x0400 and <= 0x052F or >= 0x1C80 and <= 0x1C8F or >= 0x2DE0 and <= 0x2DFF or >= 0xA640 and <= 0xA69F => "Cyrillic",
        >= 0x0530 and <= 0x058F => "Armenian",
        _ => null,
    };

    /// <summary>Lower-case letters and digits drawn like a Latin letter, and that letter.</summary>
    private static readonly Dictionary<char, char> _confusables = new()
    {
        // Cyrillic.
        ['а'] = 'a', ['в'] = 'b', ['е'] = 'e', ['ё'] = 'e', ['һ'] = 'h', ['і'] = 'i', ['ї'] = 'i', ['ј'] = 'j',
        ['к'] = 'k', ['м'] = 'm', ['н'] = 'h', ['о'] = 'o', ['р'] = 'p', ['с'] = 'c', ['т'] = 't', ['у'] = 'y',
        ['х'] = 'x', ['ѕ'] = 's', ['ԁ'] = 'd', ['ԛ'] = 'q', ['ԝ'] = 'w', ['ү'] = 'y', ['ɡ'] = 'g',
        // Greek.
        ['α'] = 'a', ['β'] = 'b', ['ε'] = 'e', ['η'] = 'n', ['ι'] = 'i', ['κ'] = 'k', ['ν'] = 'v', ['ο'] = 'o',
        ['ρ'] = 'p', ['τ'] = 't', ['υ'] = 'u', ['χ'] = 'x', ['γ'] = 'y', ['ζ'] = 'z', ['μ'] = 'u',
        // Armenian.
        ['օ'] = 'o', ['ս'] = 'u', ['հ'] = 'h', ['ո'] = 'n', ['ց'] = 'g', ['զ'] = 'q',
        // Latin letters and digits read as one another.
        ['ı'] = 'i', ['l'] = 'i', ['1'] = 'i', ['|'] = 'i', ['0'] = 'o',
    };
}
