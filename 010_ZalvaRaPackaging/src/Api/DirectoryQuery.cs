using System.Text;

namespace ZalvaRa.Packaging.Api;

/// <summary>Règles communes de la recherche d'annuaire : le nettoyage avant envoi et la règle avant d'appeler.</summary>
/// <remarks>
/// <para>
/// La borne est en points de code, pas en octets : une recherche en japonais ou en grec
/// aurait sinon la moitié de la borne. 64 points couvrent largement un prénom suivi d'un nom.
/// </para>
/// </remarks>
public static class DirectoryQuery
{
    /// <summary>Longueur minimale d'une recherche, en points de code.</summary>
    public const int MinLength = 2;

    /// <summary>Longueur maximale d'une recherche, en points de code.</summary>
    public const int MaxLength = 64;

    /// <summary>Nombre maximal de mots dans une recherche.</summary>
    public const int MaxWords = 5;

    /// <summary>Nombre maximal d'entrées rendues par une recherche dans l'annuaire.</summary>
    public const int MaxResults = 25;

    /// <summary>Nombre maximal de comptes qu'une unité d'annuaire accepte dans la demande.</summary>
    public const int MaxUnitUsers = 100;

    /// <summary>Met la recherche sous sa forme comparable : espaces de bord retirés, forme C.</summary>
    /// <remarks>
    /// On ne plie pas la casse : l'utilisateur voit ce qui sera réellement cherché.
    /// </remarks>
    public static string Normalize(string text)
    {
        string clean = (text ?? string.Empty).Trim();
        // Normalize throws ArgumentException on a lone surrogate, so the trimmed text is returned
        // unchanged and Check later rejects it as Character.
        try { return clean.Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { return clean; }
    }

    /// <summary>Dit si la recherche peut être envoyée, et pourquoi.</summary>
    /// <param name="normalized">La recherche, déjà passée par <see cref="Normalize"/>.</param>
    public static DirectoryQueryProblem Check(string normalized)
    {
        string text = normalized ?? string.Empty;
        // Check repeats the form C and trim tests so that a caller who skipped Normalize gets
        // Character instead of a query that differs from what the user saw.
        if (!IsWellFormed(text)
            || !text.IsNormalized(NormalizationForm.FormC)
            || !string.Equals(text.Trim(), text, StringComparison.Ordinal))
        {
            return DirectoryQueryProblem.Character;
        }

        // Les points de code, pas les octets UTF-8 : sinon une recherche en caractères
        // accentués ou asiatiques aurait une borne trois fois plus basse qu'une recherche
        // latine, sans raison visible.
        int length = text.EnumerateRunes().Count();
        // Counted in runes, so a composed "é" is 1 and a character outside the basic plane is also
        // 1; "ab" passes at exactly 2.
        if (length < MinLength)
        {
            return DirectoryQueryProblem.TooShort;
        }

        if (length > MaxLength)
        {
            return DirectoryQueryProblem.TooLong;
        }

        // Les signes d'une recherche, pas une requête : un filtre collé dans le champ doit
        // se voir, pas passer pour un mot légitime.
        foreach (Rune rune in text.EnumerateRunes())
        {
            // The dot, at sign and underscore let a principal name or address be searched as
            // typed.
            bool accepted = Rune.IsLetter(rune) || Rune.IsDigit(rune)
                || rune.Value is ' ' or '\'' or '-' or '@' or '_' or '.';
            if (!accepted)
            {
                return DirectoryQueryProblem.Character;
            }
        }

        // Only spaces separate words, since tabs and other spacing were already rejected; runs of
        // spaces add no empty words, so "a  b" counts 2.
        int words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        return words <= MaxWords ? DirectoryQueryProblem.None : DirectoryQueryProblem.TooManyWords;
    }

    /// <summary>Dit si la recherche peut être envoyée.</summary>
    public static bool IsValid(string value) => value is not null && Check(value) == DirectoryQueryProblem.None;

    /// <summary>Une moitié de paire seule, sans son autre moitié : du texte cassé qui n'a aucun statut.</summary>
    private static bool IsWellFormed(string text)
    {
        for (int index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]))
            {
                // A high half at the very end, or one followed by anything but a low half, makes
                // the text malformed.
                if (index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1]))
                {
                    return false;
                }

                // Skips the low half just checked so it is not taken for an orphan.
                index++;
            }
            else if (char.IsLowSurrogate(text[index]))
            {
                return false;
            }
        }

        return true;
    }
}
