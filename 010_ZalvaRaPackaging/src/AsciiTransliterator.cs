using System.Globalization;
using System.Text;

namespace ZalvaRa.Packaging;

/// <summary>
/// Pretvori diakritiko ter stiliziran Unicode v predstavljivo ASCII črko — črke z znakom za izgovarjavo se razstavijo
/// prek <see cref="NormalizationForm.FormKD" /> in znak se izpusti (č→c, Ž→Z), ligature in posebne črke pa se zapišejo
/// z obema črkama (æ→ae, ß→ss, đ→d), saj jih NFKD ne more razstaviti. Preostali znaki se izpustijo.
/// </summary>
internal static class AsciiTransliterator
{
    public static string ToAscii(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Unpaired surrogates are stripped first because Normalize throws on them. FormKD then
        // splits accented letters into a base letter and a combining mark, so č becomes c plus a
        // caron.
        var folded = RemoveUnpairedSurrogates(text).Normalize(NormalizationForm.FormKD);
        var result = new StringBuilder(folded.Length);

        foreach (var character in folded)
        {
            // Printable ASCII from space to tilde passes through unchanged. Tabs and newlines fall
            // through to Spell and are dropped.
            if (character is >= ' ' and <= '~')
            {
                result.Append(character);
            }
            else if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                // Combining marks left by FormKD are skipped one step earlier, so only the base
                // letter survives. Anything Spell does not map becomes an empty string.
                result.Append(Spell(character));
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Entries are needed only for letters and punctuation that FormKD cannot decompose. Letters
    /// such as é never reach this point.
    /// </summary>
    private static string Spell(char character) => character switch
    {
        'ß' => "ss",
        'æ' => "ae",
        'Æ' => "AE",
        'œ' => "oe",
        'Œ' => "OE",
        'ø' => "o",
        'Ø' => "O",
        'đ' or 'ð' => "d",
        'Đ' or 'Ð' => "D",
        'ł' => "l",
        'Ł' => "L",
        'þ' => "th",
        'Þ' => "Th",
        'ı' => "i",
        '‘' or '’' or '‚' or '′' => "'",
        '“' or '”' or '„' or '″' or '«' or '»' => "\"",
        '‐' or '‑' or '‒' or '–' or '—' or '―' or '−' => "-",
        '…' => "...",
        _ => string.Empty,
    };

    // Nadomestni znak brez para bi Normalize zavrnil z izjemo, zato se pred normalizacijo odstrani.
    private static string RemoveUnpairedSurrogates(string text)
    {
        // If the text has no surrogates at all, it is returned untouched.
        if (!text.Any(char.IsSurrogate))
        {
            return text;
        }

        var result = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            var current = text[index];
            // A high surrogate is kept only when a low surrogate follows it directly. The pair is
            // copied whole, and the index skips past it.
            if (char.IsHighSurrogate(current) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                result.Append(current).Append(text[index + 1]);
                index++;
            }
            else if (!char.IsSurrogate(current))
            {
                result.Append(current);
            }
        }

        return result.ToString();
    }
}
