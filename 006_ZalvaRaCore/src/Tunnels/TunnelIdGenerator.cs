using System.Globalization;
using System.Text;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// Deriving an identifier for a tunnel from its display name at the moment both are known.
/// </summary>
/// <remarks>
/// An identifier is a <see cref="TunnelName"/>: it names the file on disk, so it is only ever
/// ASCII. A user's name for a tunnel - <see cref="TunnelDisplayName"/> - normally is not, so
/// the name is carried over where it can be.
///
/// The rule is a slug generator with <see cref="Fallback"/> in place of an empty result:
/// decompose, drop nonspacing marks, expand the letters listed in a small table, keep ASCII
/// letters and digits and the characters - . _ + =, turn whitespace into a dash, drop
/// everything else, collapse dashes, trim the ends, truncate to 32 characters and trim again.
/// A name that reads `VPN (work)` becomes `VPN-work`.
///
/// The collision suffix is a dash and a counter, fitted into the same 32-character window,
/// until a candidate is valid and free.
/// </remarks>
public static class TunnelIdGenerator
{
    /// <summary>Where the name can make no identifier at all.</summary>
    public const string Fallback = "tunnel";

    /// <summary>The highest collision suffix tried before refusing outright.</summary>
    private const int MaxSuffix = 9999;

    /// <summary>
    /// An identifier for a display name, that no existing tunnel has.
    /// </summary>
    /// <param name="displayName">The name the tunnel already goes by, if it has one yet.</param>
    /// <param name="isTaken">Whether one tunnel already holds an identifier.</param>
    public static string Generate(string? displayName, Func<string, bool> isTaken)
    {
        // The callback is checked first so that even the fallback path cannot reach a null call.
        ArgumentNullException.ThrowIfNull(isTaken);

        // The same normalisation as validation is applied, so equal display names give equal
        // starting slugs.
        var candidate = Transliterate(TunnelDisplayName.Normalize(displayName));
        // A name made entirely of dropped characters, such as only symbols, falls back to
        // Fallback.
        if (candidate.Length == 0)
        {
            candidate = Fallback;
        }

        // The bare slug is preferred; counters are used only on collision or invalidity.
        if (TunnelName.IsValid(candidate) && !isTaken(candidate))
        {
            return candidate;
        }

        // The suffixes start at 2, so the second tunnel of a name becomes name-2.
        for (var suffix = 2; suffix <= MaxSuffix; suffix++)
        {
            var counter = '-' + suffix.ToString(CultureInfo.InvariantCulture);
            // The base is cut so that the base plus the counter fits 32 characters; with -10 the
            // base keeps 29 characters.
            var withCounter = TrimEnds(candidate[..Math.Min(candidate.Length, TunnelName.Length - counter.Length)]) + counter;
            if (!TunnelName.IsValid(withCounter))
            {
                // Where the counter at the end makes the name invalid, it is put in front of
                // the first full stop instead.
                var separator = withCounter.IndexOf('.', StringComparison.Ordinal);
                // A full stop at the start is not used as a place for the counter.
                if (separator > 0)
                {
                    // The counter moves before the first full stop, and the same number of
                    // characters is dropped from the end, so the length stays the same.
                    withCounter = withCounter[..separator] + counter + withCounter[separator..^counter.Length];
                }
            }
            if (TunnelName.IsValid(withCounter) && !isTaken(withCounter))
            {
                return withCounter;
            }
        }

        // After the 9998 suffixes from 2 to 9999 have all failed, the method refuses outright.
        throw new InvalidOperationException("No free tunnel identifier is left for this name.");
    }

    /// <summary>
    /// The ASCII spelling of a display name, before collisions are resolved.
    /// </summary>
    internal static string Transliterate(string value)
    {
        // The result is never longer than the input except where the expansions add letters.
        var builder = new StringBuilder(value.Length);

        // Decompose, drop nonspacing marks, expand what the table lists, keep the allowed
        // characters and turn whitespace into a single dash; everything else is dropped.
        var decomposed = value.Normalize(NormalizationForm.FormD);
        for (var index = 0; index < decomposed.Length; index++)
        {
            var character = decomposed[index];
            // Removing nonspacing marks after decomposition turns é into e.
            if (char.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // These letters have no decomposition to a base letter, so the table spells them out.
            if (_expansions.TryGetValue(character, out var expansion))
            {
                builder.Append(expansion);
                continue;
            }

            // Other non-ASCII letters that survive decomposition are dropped here.
            if (char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_' or '+' or '=')
            {
                builder.Append(character);
            }
            else if (char.IsWhiteSpace(character) && builder.Length > 0 && builder[^1] != '-')
            {
                // A leading whitespace dash is never added, and runs of whitespace give a single
                // dash.
                builder.Append('-');
            }
        }

        var slug = builder.ToString();

        // Typed dashes can still stand beside each other or beside a whitespace dash.
        while (slug.Contains("--", StringComparison.Ordinal))
        {
            // The replace is repeated because a single pass turns --- into --.
            slug = slug.Replace("--", "-", StringComparison.Ordinal);
        }

        // The ends are trimmed before truncation so the cut keeps as much of the name as possible.
        slug = TrimEnds(slug);

        // The second trim removes a dash or full stop the 32-character cut can leave at the end.
        return TrimEnds(slug[..Math.Min(slug.Length, TunnelName.Length)]);
    }

    private static string TrimEnds(string value) => value.Trim('.', '-');

    /// <summary>
    /// Letters whose decomposition is not their A-to-Z skeleton, and the spelling each one
    /// folds to.
    /// </summary>
    private static readonly Dictionary<char, string> _expansions = new()
    {
        ['ß'] = "ss",
        ['æ'] = "ae", ['Æ'] = "AE",
        ['œ'] = "oe", ['Œ'] = "OE",
        ['ø'] = "o", ['Ø'] = "O",
        ['đ'] = "d", ['Đ'] = "D",
        ['ð'] = "d", ['Ð'] = "D",
        ['ł'] = "l", ['Ł'] = "L",
        ['þ'] = "th", ['Þ'] = "Th",
        ['ı'] = "i",
    };
}
