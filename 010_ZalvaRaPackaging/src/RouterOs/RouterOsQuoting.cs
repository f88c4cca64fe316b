using System;
using System.Linq;
using System.Text;

namespace ZalvaRa.Packaging.RouterOs
{
    /// <summary>Quoting of the values written into RouterOS command lines.</summary>
    public static class RouterOsQuoting
    {
        /// <summary>Unicode line separator.</summary>
        private const char LineSeparator = '\u2028';

        /// <summary>Unicode paragraph separator.</summary>
        private const char ParagraphSeparator = '\u2029';

        /// <summary>
        /// Quotes a value for the RouterOS console.
        /// </summary>
        /// <remarks>
        /// Escapes <c>"</c>, <c>$</c>, <c>?</c> and <c>\</c> with a preceding <c>\</c>, which
        /// RouterOS treats as a literal-character escape.
        /// </remarks>
        /// <exception cref="ArgumentException">
        /// The value contains a control character or a line break, or a character that is not
        /// printable ASCII. Names with accented letters go through <see cref="QuoteName"/>.
        /// </exception>
        public static string Quote(string value)
        {
            // The builder is sized for the value plus its two quotes; each escape only grows it.
            ArgumentNullException.ThrowIfNull(value);

            var builder = new StringBuilder(value.Length + 2);
            builder.Append('"');
            foreach (var character in value)
            {
                // Control characters, tabs and line breaks included, throw rather than get
                // escaped, so a value can never end the command line.
                if (char.IsControl(character))
                {
                    throw new ArgumentException(
                        "A router console value cannot contain a control character or a line break.",
                        nameof(value));
                }

                // Anything above '~' throws, so only printable ASCII gets through; for example
                // "café" throws here but passes through QuoteName.
                if (character is > '~')
                {
                    throw new ArgumentException(
                        "A router console value must be printable ASCII; use QuoteName for names.",
                        nameof(value));
                }

                // A quote, dollar, question mark or backslash gets a backslash first, so the value
                // a\b comes out as "a\\b".
                if (character is '"' or '$' or '?' or '\\')
                {
                    builder.Append('\\');
                }

                builder.Append(character);
            }

            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Transliterates a name the way <see cref="QuoteName"/> transmits it, without quoting it.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// The name contains a control character or a line break.
        /// </exception>
        public static string ToAsciiName(string name)
        {
            ArgumentNullException.ThrowIfNull(name);

            // U+2028 and U+2029 are not control characters, so they are checked on their own
            // before transliteration.
            if (name.Any(char.IsControl) || name.Any(character => character is LineSeparator or ParagraphSeparator))
            {
                throw new ArgumentException(
                    "A router console name cannot contain a control character or a line break.",
                    nameof(name));
            }

            // Surrounding whitespace is trimmed after transliteration, so the name that is quoted
            // and the one that is returned are the same.
            return AsciiTransliterator.ToAscii(name).Trim();
        }

        /// <summary>
        /// Quotes a value for the RouterOS console, transliterating it to ASCII first.
        /// </summary>
        /// <remarks>
        /// A name may bring accented letters that a quoted string cannot carry (see
        /// <see cref="Quote"/>). This transliterates first; a value that is already ASCII comes
        /// out untouched.
        /// </remarks>
        public static string QuoteName(string name) => Quote(ToAsciiName(name));

        /// <summary>
        /// Escapes text so that RouterOS treats it as a literal inside a <c>:match</c> regular
        /// expression rather than as regex syntax.
        /// </summary>
        /// <remarks>
        /// Any regex metacharacter in a literal device or list name would otherwise stop it
        /// matching, or make it match something else.
        /// </remarks>
        public static string EscapeRegex(string literal)
        {
            ArgumentNullException.ThrowIfNull(literal);

            // The capacity of twice the length covers the case where every character needs a
            // backslash.
            var builder = new StringBuilder(literal.Length * 2);
            foreach (var character in literal)
            {
                switch (character)
                {
                    // Each of these characters is preceded by a backslash, so "a.b" becomes "a\.b"
                    // and matches only a literal dot.
                    case '\\' or '.' or '^' or '$' or '|' or '?' or '*' or '+' or '(' or ')'
                        or '[' or ']' or '{' or '}':
                        builder.Append('\\');
                        break;
                }

                builder.Append(character);
            }

            return builder.ToString();
        }
    }
}
