using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// Comparaison <i>structurelle</i> de noms X.500 : mêmes RDN dans le même ordre, même type,
/// même valeur à la normalisation près.
/// </summary>
public static class SubjectNames
{
    /// <summary>Analyse un nom distinctif textuel ; faux s’il est vide, invalide ou sans RDN.</summary>
    public static bool TryParse(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out X500DistinguishedName? name)
    {
        name = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        try
        {
            var result = new X500DistinguishedName(text);
            // A name that parses but has no RDN is treated as invalid, so an empty expected
            // subject never matches.
            if (!result.EnumerateRelativeDistinguishedNames(reversed: true).Any())
                return false;
            name = result;
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Vrai si <paramref name="actual"/> est structurellement celui décrit par <paramref name="expected"/>.</summary>
    public static bool Matches(string? expected, X500DistinguishedName actual)
        => TryParse(expected, out var name) && AreEqual(name, actual);

    /// <summary>Égalité RDN par RDN, dans l’ordre ; les valeurs chaînes sont comparées après normalisation NFC.</summary>
    public static bool AreEqual(X500DistinguishedName left, X500DistinguishedName right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        try
        {
            // Both sides are enumerated in the same direction, so order is compared as well as
            // content; the same RDNs in another order do not match.
            var leftRdns = left.EnumerateRelativeDistinguishedNames(reversed: true).ToList();
            var rightRdns = right.EnumerateRelativeDistinguishedNames(reversed: true).ToList();
            // Counts are compared first because Zip stops at the shorter list and would otherwise
            // accept a name that is a prefix of the other.
            return leftRdns.Count == rightRdns.Count
                && leftRdns.Zip(rightRdns).All(pair => SameAttribute(pair.First, pair.Second));
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Même OID de type et même valeur chaîne NFC, sinon mêmes octets bruts.</summary>
    private static bool SameAttribute(X500RelativeDistinguishedName left, X500RelativeDistinguishedName right)
    {
        // Multi-valued RDNs are not split into attributes; they only match when their encodings
        // are identical.
        if (left.HasMultipleElements || right.HasMultipleElements)
            return left.RawData.Span.SequenceEqual(right.RawData.Span);
        var leftType = left.GetSingleElementType();
        var rightType = right.GetSingleElementType();
        if (!string.Equals(leftType.Value, rightType.Value, StringComparison.Ordinal))
            return false;
        var leftValue = left.GetSingleElementValue();
        var rightValue = right.GetSingleElementValue();
        // Values that are not readable as strings fall back to comparing the raw encoding.
        if (leftValue is null || rightValue is null)
            return left.RawData.Span.SequenceEqual(right.RawData.Span);
        // NFC makes composed and decomposed forms of the same accented text equal; the comparison
        // stays ordinal and case-sensitive.
        return string.Equals(leftValue.Normalize(NormalizationForm.FormC),
                             rightValue.Normalize(NormalizationForm.FormC),
                             StringComparison.Ordinal);
    }
}
