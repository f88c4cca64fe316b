/*
 * Extension helpers on JsonElement. TryGetString succeeds only for a member that is present, is a
 * JSON string and passes CanonicalJson.IsWellFormed. HasDuplicateMembers checks names by ordinal
 * comparison.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace ZalvaRa.Core.Crypto.Signing;

internal static class JsonFields
{
    public static bool TryGetString(this JsonElement owner, string name, [NotNullWhen(true)] out string? value)
    {
        value = null;
        if (!owner.TryGetProperty(name, out var field) || field.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        try
        {
            value = field.GetString();
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        return value is not null && CanonicalJson.IsWellFormed(value);
    }

    public static bool HasDuplicateMembers(this JsonElement owner)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            foreach (var property in owner.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    return true;
                }
            }
        }
        catch (InvalidOperationException)
        {
            return true;
        }

        return false;
    }
}
