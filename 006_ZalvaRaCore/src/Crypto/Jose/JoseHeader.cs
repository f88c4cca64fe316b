using System.Text;

namespace ZalvaRa.Core.Crypto.Jose;

/// <summary>
/// Serialization of the members a token header may carry: strings that hold
/// nothing JSON would need escaped, and JSON already in its wire form.
/// </summary>
public static class JoseHeader
{
    /// <summary>
    /// The header as a JSON object, members in the order given.
    /// </summary>
    public static string Write(params (string Name, object Value)[] members)
    {
        // Zero members give "{}".
        ArgumentNullException.ThrowIfNull(members);
        StringBuilder builder = new StringBuilder("{");
        for (int i = 0; i < members.Length; i++)
        {
            var (name, value) = members[i];
            if (i > 0)
            {
                builder.Append(',');
            }
            // Names pass the same character check as string values, so neither is ever escaped.
            builder.Append('"').Append(Safe(name)).Append("\":");
            builder.Append(value switch
            {
                RawJson raw => raw.Json,
                string text => "\"" + Safe(text) + "\"",
                _ => throw new ArgumentException("Unsupported header value.", nameof(members)),
            });
        }
        return builder.Append('}').ToString();
    }

    /// <summary>
    /// Letters, digits and - . / = _ + are allowed, which covers base64, base64url and dotted
    /// algorithm names. Anything else throws, since nothing here escapes, and an empty string
    /// passes.
    /// </summary>
    private static string Safe(string value)
    {
        foreach (char character in value)
        {
            if (char.IsAsciiLetterOrDigit(character) || character == '-' || character == '.'
                || character == '/' || character == '=' || character == '_' || character == '+')
            {
                continue;
            }
            throw new ArgumentException("A header value holds a character that would need escaping.", nameof(value));
        }
        return value;
    }

    /// <param name="Json">The member exactly as it appears in the header.</param>
    public sealed record RawJson(string Json);
}
