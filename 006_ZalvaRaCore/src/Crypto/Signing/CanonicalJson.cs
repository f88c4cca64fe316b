/*
 * Serializes a JsonElement into one deterministic text form. The output has no whitespace, object
 * members are sorted by ordinal name, and strings are escaped by fixed rules. Only integer numbers
 * within the safe range are accepted. TryWriteValue dispatches on the element kind and recurses
 * through objects and arrays, raising the depth for each container. The first error stops the
 * walk, and the partial output is then discarded.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ZalvaRa.Core.Crypto.Signing;

public static class CanonicalJson
{
    /// <summary>
    /// Equals 2^53 − 1. Magnitudes above it are rejected, while exactly ±9007199254740991 is still
    /// accepted.
    /// </summary>
    public const long MaxSafeInteger = 9_007_199_254_740_991;
    /// <summary>
    /// The root container is checked at depth 0 and each nested container one deeper. So 32 nested
    /// containers pass, and the 33rd meets depth 32 and returns TooDeep.
    /// </summary>
    public const int MaxDepth = 32;

    public static bool TryEncode(
        JsonElement element,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? canonical,
        out CanonicalJsonError error)
    {
        var builder = new StringBuilder();
        try
        {
            error = TryWriteValue(builder, element, 0);
        }
        catch (InvalidOperationException)
        {
            error = CanonicalJsonError.NonAsciiKey;
        }

        // On any error the partly filled builder is dropped, so a truncated encoding is never
        // returned.
        canonical = error == CanonicalJsonError.None ? builder.ToString() : null;
        return canonical is not null;
    }

    public static bool TryEncodeUtf8(
        JsonElement element,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[]? utf8,
        out CanonicalJsonError error)
    {
        // Bytes are produced only after a successful string encoding; on failure, error holds the
        // same code TryEncode set.
        utf8 = TryEncode(element, out var canonical, out error) ? Encoding.UTF8.GetBytes(canonical!) : null;
        return utf8 is not null;
    }

    internal static void WriteString(StringBuilder builder, string value)
    {
        builder.Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\b': builder.Append("\\b"); break;
                case '\t': builder.Append("\\t"); break;
                case '\n': builder.Append("\\n"); break;
                case '\f': builder.Append("\\f"); break;
                case '\r': builder.Append("\\r"); break;
                default:
                    if (character < 0x20)
                    {
                        builder.Append("\\u");
                        builder.Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        builder.Append(character);
                    }

                    break;
            }
        }

        builder.Append('"');
    }

    /// <summary>
    /// A high surrogate must be followed immediately by a low surrogate, and the valid pair is
    /// skipped as one unit. A lone low surrogate fails, and an empty string passes.
    /// </summary>
    internal static bool IsWellFormed(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (char.IsHighSurrogate(character))
            {
                if (index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                {
                    index++;
                }
                else
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(character))
            {
                return false;
            }
        }

        return true;
    }

    private static CanonicalJsonError TryWriteValue(StringBuilder builder, JsonElement element, int depth)
    {
        // Only containers count toward the limit, so scalars are written at any depth.
        if ((element.ValueKind == JsonValueKind.Object || element.ValueKind == JsonValueKind.Array) && depth >= MaxDepth)
        {
            return CanonicalJsonError.TooDeep;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                return TryWriteObject(builder, element, depth + 1);
            case JsonValueKind.Array:
                return TryWriteArray(builder, element, depth + 1);
            case JsonValueKind.String:
                return TryWriteStringElement(builder, element);
            case JsonValueKind.Number:
                return TryWriteNumber(builder, element);
            case JsonValueKind.True:
                builder.Append("true");
                return CanonicalJsonError.None;
            case JsonValueKind.False:
                builder.Append("false");
                return CanonicalJsonError.None;
            case JsonValueKind.Null:
                builder.Append("null");
                return CanonicalJsonError.None;
            // Any other kind, such as Undefined, has no JSON form and fails the encoding.
            default:
                return CanonicalJsonError.UndefinedValue;
        }
    }

    private static CanonicalJsonError TryWriteObject(StringBuilder builder, JsonElement element, int depth)
    {
        // All members are validated before any output. A non-ASCII or repeated name returns early,
        // before this object's '{' is appended.
        var properties = new List<JsonProperty>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!IsAscii(property.Name))
            {
                return CanonicalJsonError.NonAsciiKey;
            }

            if (!names.Add(property.Name))
            {
                return CanonicalJsonError.DuplicateKey;
            }

            properties.Add(property);
        }

        // Ordinal comparison orders UTF-16 code units. With ASCII-only names this matches byte
        // order, so "B" sorts before "a".
        properties.Sort((left, right) => string.CompareOrdinal(left.Name, right.Name));
        builder.Append('{');
        for (var index = 0; index < properties.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(',');
            }

            WriteString(builder, properties[index].Name);
            builder.Append(':');
            // Children receive the depth that was already raised for this object.
            var error = TryWriteValue(builder, properties[index].Value, depth);
            if (error != CanonicalJsonError.None)
            {
                return error;
            }
        }

        builder.Append('}');
        return CanonicalJsonError.None;
    }

    private static CanonicalJsonError TryWriteArray(StringBuilder builder, JsonElement element, int depth)
    {
        builder.Append('[');
        var first = true;
        foreach (var child in element.EnumerateArray())
        {
            if (!first)
            {
                builder.Append(',');
            }

            first = false;
            var error = TryWriteValue(builder, child, depth);
            if (error != CanonicalJsonError.None)
            {
                return error;
            }
        }

        builder.Append(']');
        return CanonicalJsonError.None;
    }

    private static CanonicalJsonError TryWriteStringElement(StringBuilder builder, JsonElement element)
    {
        string? value;
        try
        {
            value = element.GetString();
        }
        catch (InvalidOperationException)
        {
            return CanonicalJsonError.InvalidString;
        }

        // A string that GetString cannot produce, or one containing an unpaired surrogate, is
        // rejected rather than written.
        if (value is null || !IsWellFormed(value))
        {
            return CanonicalJsonError.InvalidString;
        }

        WriteString(builder, value);
        return CanonicalJsonError.None;
    }

    private static CanonicalJsonError TryWriteNumber(StringBuilder builder, JsonElement element)
    {
        var raw = element.GetRawText();
        // The raw text rules out any fraction or exponent, even for integral values like 1.0 or
        // 1e2, and also rules out negative zero.
        if (raw.IndexOfAny(".eE".AsSpan()) >= 0 || raw == "-0")
        {
            return CanonicalJsonError.UnsupportedNumber;
        }

        // TryGetInt64 fails outside the long range, and the bounds narrow it further. So
        // 9007199254740992 gives IntegerOutOfRange, while -9007199254740991 is written.
        if (!element.TryGetInt64(out var value) || value > MaxSafeInteger || value < -MaxSafeInteger)
        {
            return CanonicalJsonError.IntegerOutOfRange;
        }

        builder.Append(value.ToString(CultureInfo.InvariantCulture));
        return CanonicalJsonError.None;
    }

    private static bool IsAscii(string value)
    {
        foreach (var character in value)
        {
            if (!char.IsAscii(character))
            {
                return false;
            }
        }

        return true;
    }
}
