/*
 * Turns typed activation keys into one canonical form and compares keys by that form. Inspect,
 * TryParse and Parse all run the same Normalize pass. Normalize skips separators, maps each other
 * character through ToSymbol into a 16-slot stack buffer, and returns an input status. TryParse
 * then adds a dash after every fourth symbol. Instances come only from TryParse, so _canonical
 * always holds 19 characters of digits, uppercase letters and dashes. ToString returns a fixed
 * mask; only ToCanonicalString gives the key text.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Activation;

/// <summary>
/// Canonical 16-symbol Crockford key. Output is uppercase and grouped as
/// XXXX-XXXX-XXXX-XXXX; input also accepts lowercase and common paste separators.
/// </summary>
public sealed class ActivationKey : IEquatable<ActivationKey>
{
    public const int SymbolCount = 16;
    public const int GroupLength = 4;
    /// <summary>
    /// 16 symbols plus the 3 dashes between 4 groups gives 19.
    /// </summary>
    public const int CanonicalLength = SymbolCount + (SymbolCount / GroupLength) - 1;
    /// <summary>
    /// This limit is checked against the raw input length, separators included, before any symbol
    /// is read.
    /// </summary>
    public const int MaxInputLength = 64;

    private const string MaskedText = "****-****-****-****";
    private readonly string _canonical;

    private ActivationKey(string canonical)
    {
        _canonical = canonical;
    }

    public static ActivationKeyInputStatus Inspect(string? input)
    {
        Span<char> symbols = stackalloc char[SymbolCount];
        // A null string becomes an empty span, so it reports Empty rather than throwing.
        return Normalize(input.AsSpan(), symbols);
    }

    public static bool TryParse(string? input, [NotNullWhen(true)] out ActivationKey? key)
    {
        Span<char> symbols = stackalloc char[SymbolCount];
        if (Normalize(input.AsSpan(), symbols) != ActivationKeyInputStatus.Valid) {
            key = null;
            return false;
        }

        Span<char> canonical = stackalloc char[CanonicalLength];
        var write = 0;
        for (var i = 0; i < SymbolCount; i++) {
            // A dash goes before symbols 4, 8 and 12, so "abcdefgh12345678" becomes
            // "ABCD-EFGH-1234-5678".
            if (i > 0 && i % GroupLength == 0)
                canonical[write++] = '-';
            canonical[write++] = symbols[i];
        }

        key = new ActivationKey(new string(canonical));
        return true;
    }

    public static ActivationKey Parse(string? input)
    {
        if (TryParse(input, out var key))
            return key;

        // Inspect runs Normalize a second time to put the failure status into the message.
        throw new FormatException(
            $"The value is not a valid activation key ({Inspect(input)}). Expected {SymbolCount} Crockford base32 symbols.");
    }

    public string ToCanonicalString() => _canonical;

    public override string ToString() => MaskedText;

    public bool Equals(ActivationKey? other) => other is not null
        && string.Equals(_canonical, other._canonical, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as ActivationKey);

    /// <summary>
    /// The hash is ordinal so that it agrees with the ordinal Equals.
    /// </summary>
    public override int GetHashCode() => _canonical.GetHashCode(StringComparison.Ordinal);

    public static bool operator ==(ActivationKey? left, ActivationKey? right)
        => left is null ? right is null : left.Equals(right);

    public static bool operator !=(ActivationKey? left, ActivationKey? right) => !(left == right);

    private static ActivationKeyInputStatus Normalize(ReadOnlySpan<char> input, Span<char> symbols)
    {
        if (input.Length > MaxInputLength)
            return ActivationKeyInputStatus.TooLong;

        var count = 0;
        foreach (var ch in input) {
            if (IsSeparator(ch))
                continue;

            var symbol = ToSymbol(ch);
            // ToSymbol returns '\0' for any character outside the accepted alphabet.
            if (symbol == 0)
                return ActivationKeyInputStatus.InvalidCharacter;
            // This check comes after the character test, so an invalid seventeenth character
            // reports InvalidCharacter, not TooLong.
            if (count == SymbolCount)
                return ActivationKeyInputStatus.TooLong;

            symbols[count++] = symbol;
        }

        // This branch is also reached when the input holds only separators.
        if (count == 0)
            return ActivationKeyInputStatus.Empty;
        return count < SymbolCount
            ? ActivationKeyInputStatus.Incomplete
            : ActivationKeyInputStatus.Valid;
    }

    /// <summary>
    /// Any whitespace counts as a separator, along with ASCII and Unicode hyphens, minus, soft
    /// hyphen and zero-width characters.
    /// </summary>
    private static bool IsSeparator(char value) => value switch {
        '-' or '\u2010' or '\u2011' or '\u2012' or '\u2013' or '\u2014' or '\u2015' or '\u2212' or '\u00AD' or '\u200B' or '\uFEFF'
            => true,
        _ => char.IsWhiteSpace(value),
    };

    private static char ToSymbol(char value)
    {
        // ASCII lowercase becomes uppercase by subtracting 32. Every other character passes
        // through unchanged.
        var upper = value >= 'a' && value <= 'z' ? (char)(value - 32) : value;
        if (upper >= '0' && upper <= '9')
            return upper;
        if (upper >= 'A' && upper <= 'Z')
            return upper switch {
                'I' or 'L' => '1',
                'O' => '0',
                'U' => '\0',
                _ => upper,
            };
        return '\0';
    }
}
