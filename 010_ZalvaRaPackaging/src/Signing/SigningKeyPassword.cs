using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalvaRa.Packaging.Signing;

/// <summary>The password under which a new key's private half is stored.</summary>
public static partial class SigningKeyPassword
{
    /// <summary>The shortest password the signing owner accepts.</summary>
    public const int MinLength = 16;

    /// <summary>A password built around a repeated character does not procure sixteen characters.</summary>
    public const int MinDistinctCharacters = 8;

    /// <summary>What remains of a password once its pattern has been taken away must still be worth guessing.</summary>
    public const int MinRemainingLength = 10;

    /// <summary>Words a predictable password is commonly built from.</summary>
    private static readonly string[] _commonWords =
    [
        "motdepasse", "password", "passwort", "secret", "azerty", "qwerty", "qwertz",
        "abcdef", "123456", "654321", "000000", "111111",
        "admin", "administrateur", "administrator", "root", "letmein", "welcome", "bienvenue",
        "bonjour", "soleil", "iloveyou", "jetaime", "monkey", "dragon", "football", "hockey",
        "canada", "quebec", "montreal", "toronto", "changeme",
        "zalvara", "vpn", "connect", "connexion", "signature", "cle", "key",
        "printemps", "ete", "automne", "hiver", "spring", "summer", "autumn", "winter",
        "janvier", "january"
    ];

    /// <summary>Checks a new password against its confirmation.</summary>
    /// <returns>The resource-key suffix of the issue (<c>Key_PasswordTooShort</c> and the like), or <c>null</c> when the password is accepted.</returns>
    public static string? Check(string password, string confirmation)
    {
        // Length is checked first, so a short password is reported as too short even when the
        // confirmation also differs.
        if (string.IsNullOrEmpty(password) || password.Length < MinLength)
        {
            return "Key_PasswordTooShort";
        }
        // Ordinal comparison: the confirmation must match character for character, with no case or
        // culture folding.
        if (!string.Equals(password, confirmation, StringComparison.Ordinal))
        {
            return "Key_PasswordMismatch";
        }
        return IsPredictable(password) ? "Key_PasswordTooWeak" : null;
    }

    private static bool IsPredictable(string password)
    {
        // A password built around one repeated character, as 'aaaaaaaaaaaaaaaa' is built, does
        // not procure sixteen characters of anything.
        if (password.Distinct().Count() < MinDistinctCharacters)
        {
            return true;
        }
        // Folding first lets the word list match whatever the case, accents or punctuation:
        // 'Été-2024!' folds to 'ete2024', the year leaves 'ete', and the word list leaves nothing.
        var text = Fold(password);
        // Only years 1900 to 2099 are taken away, and every such run is removed wherever it
        // appears.
        text = Year().Replace(text, string.Empty);
        // The longest words first, so that a word is taken away before a shorter word it contains.
        foreach (var word in _commonWords.OrderByDescending(word => word.Length))
        {
            text = text.Replace(word, string.Empty, StringComparison.Ordinal);
        }
        // Collapsing repeats before removing sequences lets 'aabbcc' become 'abc' and then vanish.
        text = Repeated().Replace(text, "$1");
        text = RemoveSequences(text);
        // The password is refused when fewer than MinRemainingLength characters survive the
        // folding and removals.
        return text.Length < MinRemainingLength;
    }

    /// <summary>Lower-cased, with diacritics and every character that is not a letter or a digit removed.</summary>
    private static string Fold(string password)
    {
        var folded = new System.Text.StringBuilder(password.Length);
        // FormD splits an accented letter into its base letter and a combining mark, so dropping
        // the marks turns 'é' into 'e'.
        foreach (var character in password.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark
                && char.IsLetterOrDigit(character))
            {
                folded.Append(character);
            }
        }
        return folded.ToString();
    }

    /// <summary>Three or more characters climbing or falling together by one, as 'abcd' and '9876' do.</summary>
    private static string RemoveSequences(string text)
    {
        var remaining = new System.Text.StringBuilder(text.Length);
        for (var start = 0; start < text.Length; )
        {
            var end = start + 1;
            // On the last character there is no next one, so the step is 0 and that character is
            // kept.
            var step = end < text.Length ? text[end] - text[start] : 0;
            if (step is -1 or 1)
            {
                while (end < text.Length && text[end] - text[end - 1] == step)
                {
                    end++;
                }
            }
            // A run must span at least three characters: 'ab' is kept, while 'abcdx' leaves only
            // 'x'.
            if (end - start >= 3 && step is -1 or 1)
            {
                start = end;
                continue;
            }
            remaining.Append(text[start]);
            start++;
        }
        return remaining.ToString();
    }

    /// <summary>
    /// The one-second match timeout bounds the time spent on any input.
    /// </summary>
    [GeneratedRegex("(19|20)[0-9]{2}", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Year();

    [GeneratedRegex("(.)\\1+", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Repeated();
}
