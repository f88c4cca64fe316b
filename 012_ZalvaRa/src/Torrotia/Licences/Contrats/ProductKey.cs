using System.Security.Cryptography;
using System.Text;

namespace Torrotia.Licences.Contrats;

/// <summary>
/// Clé de produit : normalisation, contrôle, composition, mise en forme et tirage.
/// </summary>
/// <remarks>
/// Format : 25 symboles de l'<see cref="Alphabet"/>, écrits en cinq groupes de cinq
/// symboles séparés par des tirets. Les trois derniers symboles sont la somme de contrôle
/// CRC-15 des 22 premiers, combinée au numéro de produit.
/// La saisie tolère les espaces, les tabulations, les tirets, les crochets et la casse.
/// </remarks>
internal static class ProductKey
{
    /// <summary>Longueur d'une clé normalisée : le corps et la somme de contrôle.</summary>
    public const int Length = BodyLength + CheckLength;

    /// <summary>Longueur du corps alphabétique d'une clé normalisée.</summary>
    public const int BodyLength = 22;

    /// <summary>Longueur de la somme de contrôle.</summary>
    public const int CheckLength = 3;

    private const int BitsPerSymbol = 5;
    private const int Crc15Polynomial = 0x4599;
    private const int Crc15Mask = 0x7FFF;
    private const int SymbolMask = (1 << BitsPerSymbol) - 1;

    /// <summary>Taille d'un bloc d'affichage.</summary>
    public const int GroupLength = 5;

    /// <summary>Numéro de produit minimal d'une clé réelle.</summary>
    public const int MinimumProductNumber = 1;

    /// <summary>Numéro de produit maximal, soit quinze bits.</summary>
    public const int MaximumProductNumber = 0x7FFF;

    /// <summary>Numéro de produit d'essai.</summary>
    public const int TestProductNumber = 0;

    /// <summary>
    /// Alphabet des clés : 32 symboles, sans I, O, 0 ni 1.
    /// </summary>
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Clé masquée, pour l'affichage.</summary>
    public const string Masked = "*****-*****-*****-*****-*****";

    /// <summary>
    /// Vérifie qu'un numéro de produit est compris entre le minimum et le maximum.
    /// </summary>
    public static bool IsProductNumber(int productNumber) => productNumber is >= MinimumProductNumber and <= MaximumProductNumber;

    /// <summary>
    /// Code d'un numéro de produit, trois symboles.
    /// </summary>
    public static string ProductCode(int productNumber)
    {
        if (!IsProductNumber(productNumber))
        {
            throw new ArgumentOutOfRangeException(nameof(productNumber));
        }

        return EncodeThreeSymbols(productNumber);
    }

    /// <summary>
    /// Normalise une saisie : retire espaces, tabulations, tirets et crochets, rend les
    /// lettres majuscules, puis impose 25 symboles de l'alphabet. Renvoie <c>null</c> s'il
    /// reste un caractère invalide ou si la longueur n'est pas bonne.
    /// </summary>
    public static string? Normalize(string? input)
    {
        if (input is null)
        {
            return null;
        }

        var normalized = new StringBuilder(Length);
        foreach (var current in input)
        {
            switch (current)
            {
                case '-' or ' ' or '[' or ']' or '\t':
                    continue;
            }

            // Only ASCII a–z is upper-cased, so other letters fall through and are rejected.
            var upper = current is >= 'a' and <= 'z'
                ? (char)(current - ('a' - 'A'))
                : current;

            // The length test stops the loop at the first symbol past 25, so a long input returns
            // null without reading to its end.
            if (ValueOf(upper) < 0 || normalized.Length == Length)
            {
                return null;
            }

            normalized.Append(upper);
        }

        return normalized.Length == Length ? normalized.ToString() : null;
    }

    /// <summary>
    /// Confronte une clé au produit attendu. Un numéro de produit hors des bornes lève
    /// <see cref="ArgumentOutOfRangeException"/>.
    /// </summary>
    public static ProductKeyStatus Check(string? input, int productNumber)
    {
        // This call only validates the product number; its result is discarded, and it throws
        // before any input is examined.
        ProductCode(productNumber);

        var normalized = Normalize(input);
        if (normalized is null)
        {
            return ProductKeyStatus.InvalidFormat;
        }

        var body = normalized[..BodyLength];
        if (!string.Equals(normalized[BodyLength..], CheckSymbols(body, productNumber), StringComparison.Ordinal))
        {
            return ProductKeyStatus.WrongKeyOrProduct;
        }

        return ProductKeyStatus.Matches;
    }

    /// <summary>
    /// Assemble les 22 premiers symboles d'une clé sous son numéro de produit et renvoie la
    /// clé complète, sans tiret. <see cref="Format"/> les affiche en cinq blocs.
    /// </summary>
    public static string Compose(string body, int productNumber)
    {
        if (body is null || body.Length != BodyLength || !IsAllAlphabet(body))
        {
            throw new ArgumentException("The body must be 22 symbols of the alphabet.", nameof(body));
        }

        if (!IsProductNumber(productNumber))
        {
            throw new ArgumentOutOfRangeException(nameof(productNumber));
        }

        return body + CheckSymbols(body, productNumber);
    }

    /// <summary>Disposition imprimable : cinq blocs séparés par un tiret.</summary>
    public static string Format(string key)
    {
        if (key is null || key.Length != Length || !IsAllAlphabet(key))
        {
            throw new ArgumentException("The key must be 25 symbols of the alphabet.", nameof(key));
        }

        var formatted = new StringBuilder(Length + 4);
        for (var index = 0; index < Length; index += GroupLength)
        {
            if (index > 0)
            {
                formatted.Append('-');
            }

            formatted.Append(key, index, GroupLength);
        }

        return formatted.ToString();
    }

    /// <summary>
    /// Clé tirée au hasard pour le produit : seul le corps est tiré, les trois derniers
    /// symboles s'en déduisent.
    /// </summary>
    public static string Generate(int productNumber)
    {
        // The body symbols are drawn from a cryptographic random generator, and the buffer is
        // cleared afterwards even when Compose throws.
        var bodySymbols = RandomNumberGenerator.GetItems(Alphabet.AsSpan(), BodyLength);
        try
        {
            return Compose(new string(bodySymbols), productNumber);
        }
        finally
        {
            Array.Clear(bodySymbols);
        }
    }

    /// <summary>
    /// The CRC is XORed with the product number, so the same body gives different check symbols for
    /// each product. That is why Check reports WrongKeyOrProduct instead of telling the two cases
    /// apart.
    /// </summary>
    private static string CheckSymbols(string body, int productNumber)
        => EncodeThreeSymbols(Crc15(body) ^ productNumber);

    /// <summary>
    /// This packs 15 bits into three 5-bit symbols, high bits first. For example, 0x0421 gives
    /// indexes 1, 1, 1, which is "BBB".
    /// </summary>
    private static string EncodeThreeSymbols(int value)
        => new([Alphabet[value >> (BitsPerSymbol * 2) & SymbolMask], Alphabet[value >> BitsPerSymbol & SymbolMask], Alphabet[value & SymbolMask]]);

    /// <summary>
    /// The body is fed in as 5 bits per symbol, most significant bit first, through a 15-bit shift
    /// register, so 22 symbols make 110 bits. An empty body leaves the register at 0.
    /// </summary>
    private static int Crc15(string body)
    {
        var register = 0;
        foreach (var current in body)
        {
            var symbol = ValueOf(current);
            for (var bit = BitsPerSymbol - 1; bit >= 0; bit--)
            {
                // Bit 14 is the top bit of the register; XORing it with the incoming bit decides
                // whether the polynomial is applied after the shift.
                var input = (symbol >> bit & 1) ^ (register >> 14);
                // The mask drops the bit shifted out above bit 14, which keeps the register within
                // 15 bits.
                register = (register << 1) & Crc15Mask;
                if (input != 0)
                {
                    register ^= Crc15Polynomial;
                }
            }
        }

        return register;
    }

    private static bool IsAllAlphabet(string text)
    {
        foreach (var current in text)
        {
            if (ValueOf(current) < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The index in the alphabet is the symbol's 5-bit value, and -1 marks a character outside the
    /// alphabet. The search is linear over 32 entries.
    /// </summary>
    private static int ValueOf(char symbol)
    {
        for (var index = 0; index < Alphabet.Length; index++)
        {
            if (Alphabet[index] == symbol)
            {
                return index;
            }
        }

        return -1;
    }
}

/// <summary>
/// Résultat du contrôle qui confronte une clé au produit attendu.
/// </summary>
internal enum ProductKeyStatus
{
    /// <summary>Caractère invalide ou longueur erronée.</summary>
    InvalidFormat,

    /// <summary>Format correct, clé composée pour un autre produit ou modifiée.</summary>
    WrongKeyOrProduct,

    /// <summary>Clé correcte pour le produit demandé.</summary>
    Matches,
}
