namespace Torrotia.Licences.Contrats;

/// <summary>
/// The format of an activation key.
///
/// A key is 25 characters of the alphabet "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"
/// (32 symbols), grouped as *****-*****-*****-*****-*****. The body, the first
/// 22 characters, is random entropy. The last 3 symbols are derived from the
/// body and the product number: 15 bits of CRC over the body, XOR the product
/// number, 15 bits written in 3 base-32 digits high group first.
///
/// The body is independent from the product number, so the same body can be
/// composed with the check symbols of several products.
/// </summary>
internal static class ProductKey
{
    /// <summary>
    /// The total is the body plus the check symbols, 22 + 3 = 25. Changing either part changes
    /// every key in circulation.
    /// </summary>
    public const int Length = 25;
    public const int BodyLength = 22;
    public const int CheckLength = 3;
    public const int GroupLength = 5;

    public const int MinimumProductNumber = 1;
    /// <summary>
    /// This is the largest 15-bit value. XOR with the 15-bit CRC therefore stays within 15 bits,
    /// and three 5-bit symbols hold all of it.
    /// </summary>
    public const int MaximumProductNumber = 32767;
    /// <summary>
    /// Zero lies outside the range accepted by IsProductNumber, so ProductCode, Check and Compose
    /// all throw on it.
    /// </summary>
    public const int TestProductNumber = 0;

    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public const string Masked = "*****-*****-*****-*****-*****";

    private const int BitsPerSymbol = 5;
    /// <summary>
    /// The CRC register is 15 bits wide. Crc15Mask drops bit 15 after each shift, so the result
    /// always fits in three symbols.
    /// </summary>
    private const int Crc15Polynomial = 0x4599;
    private const int Crc15Mask = 0x7FFF;
    private const int SymbolMask = 0x1F;

    public static bool IsProductNumber(int productNumber)
    {
        return productNumber >= MinimumProductNumber && productNumber <= MaximumProductNumber;
    }

    /// <summary>
    /// Three symbols: the product number written in the alphabet.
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
    /// Accepts dashes, spaces, tabs and square brackets, uppercases ASCII. Returns null
    /// for anything that is not 25 symbols of the alphabet.
    /// </summary>
    public static string? Normalize(string? input)
    {
        if (input is null)
        {
            return null;
        }

        var builder = new System.Text.StringBuilder(Length);
        foreach (var character in input)
        {
            if (character is ' ' or '-' or '[' or ']' or '\t')
            {
                continue;
            }

            // Only ASCII a-z are folded by subtracting 32. Any other character goes to ValueOf
            // unchanged and fails there.
            var symbol = character is >= 'a' and <= 'z'
                ? (char)(character - 32)
                : character;

            // This refuses a 26th symbol rather than truncating, so overlong input returns null
            // instead of a shorter valid key.
            if (ValueOf(symbol) < 0 || builder.Length == Length)
            {
                return null;
            }

            builder.Append(symbol);
        }

        return builder.Length == Length ? builder.ToString() : null;
    }

    /// <summary>
    /// Tells whether <paramref name="input"/> is a valid key for the product.
    /// </summary>
    public static ProductKeyStatus Check(string? input, int productNumber)
    {
        // The result is discarded; the call only throws for a product number outside 1..32767,
        // before any input is read.
        _ = ProductCode(productNumber);

        var normalized = Normalize(input);
        if (normalized is null)
        {
            return ProductKeyStatus.InvalidFormat;
        }

        var body = normalized[..BodyLength];
        var checksum = normalized[BodyLength..];

        // The check symbols are recomputed from the normalised body. A key for another product or
        // a mistyped key gives the same status, so the two cannot be told apart.
        return string.Equals(checksum, CheckSymbols(body, productNumber), StringComparison.Ordinal)
            ? ProductKeyStatus.Matches
            : ProductKeyStatus.WrongKeyOrProduct;
    }

    /// <summary>
    /// The 25 normalised symbols of the key.
    /// </summary>
    public static string Compose(string body, int productNumber)
    {
        // Compose does not normalise. The body must already be uppercase alphabet symbols with no
        // separators.
        if (body is null || body.Length != BodyLength || !IsAllAlphabet(body))
        {
            throw new ArgumentException(
                $"The body must be {BodyLength} symbols of the alphabet.",
                nameof(body));
        }

        if (!IsProductNumber(productNumber))
        {
            throw new ArgumentOutOfRangeException(nameof(productNumber));
        }

        return body + CheckSymbols(body, productNumber);
    }

    /// <summary>
    /// The key as printed: five groups of five separated by a dash. For display
    /// only, a stored value holds the 25 normalised symbols.
    /// </summary>
    public static string Format(string key)
    {
        if (key is null || key.Length != Length || !IsAllAlphabet(key))
        {
            throw new ArgumentException(
                $"The key must be {Length} symbols of the alphabet.",
                nameof(key));
        }

        // The key "AAAAABBBBBCCCCCDDDDDEEEEE" prints as "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE".
        var slices = new List<string>(Length / GroupLength);
        for (var start = 0; start < Length; start += GroupLength)
        {
            slices.Add(key.Substring(start, GroupLength));
        }

        return string.Join("-", slices);
    }

    /// <summary>
    /// A random key for a product. The symbols come from a cryptographic
    /// generator.
    /// </summary>
    public static string Generate(int productNumber)
    {
        var rolled = System.Security.Cryptography.RandomNumberGenerator.GetItems(Alphabet.AsSpan(), BodyLength);

        try
        {
            return Compose(new string(rolled), productNumber);
        }
        finally
        {
            // This clears the drawn characters once they are copied into the key string; the
            // returned string itself is not cleared.
            Array.Clear(rolled);
        }
    }

    private static string CheckSymbols(string body, int productNumber)
    {
        // XOR is its own inverse. Decoding the three symbols and XOR-ing with Crc15(body) gives
        // back the product number. Products 1 and 2 differ only in the low bits, so their last
        // symbol differs.
        return EncodeThreeSymbols(Crc15(body) ^ productNumber);
    }

    private static string EncodeThreeSymbols(int value)
    {
        // The high 5 bits come first. A value of 1 encodes as "AAB", and 0x7FFF encodes as "999".
        return new string(
        [
            Alphabet[(value >> (2 * BitsPerSymbol)) & SymbolMask],
            Alphabet[(value >> BitsPerSymbol) & SymbolMask],
            Alphabet[value & SymbolMask],
        ]);
    }

    private static int Crc15(string body)
    {
        var value = 0;
        foreach (var symbol in body)
        {
            var digit = ValueOf(symbol);
            for (var bit = BitsPerSymbol - 1; bit >= 0; bit--)
            {
                // Each symbol feeds in most significant bit first. The incoming bit is XOR-ed with
                // the register's top bit, bit 14.
                var incoming = ((digit >> bit) & 1) ^ ((value >> 14) & 1);
                value = (value << 1) & Crc15Mask;
                if (incoming != 0)
                {
                    value ^= Crc15Polynomial;
                }
            }
        }

        return value;
    }

    private static bool IsAllAlphabet(string text)
    {
        foreach (var symbol in text)
        {
            if (ValueOf(symbol) < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the symbol's index in the alphabet, 0 to 31, or -1 for anything else, including
    /// lowercase and the excluded I, O, 0 and 1.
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
/// The networkless verification of an activation key.
/// </summary>
internal enum ProductKeyStatus
{
    // The field does not contain 25 symbols of the alphabet, after normalisation.
    InvalidFormat = 0,

    // 25 valid symbols, but the last group does not match the body and the
    // product number. Deliberately says nothing about which product the key
    // was meant for.
    WrongKeyOrProduct = 1,

    // The key could belong to this product.
    Matches = 2,
}
