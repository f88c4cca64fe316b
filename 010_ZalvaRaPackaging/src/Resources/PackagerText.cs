using System.Globalization;

namespace ZalvaRa.Packaging.Resources;

/// <summary>
/// The Packager's strings by key, formatted. It derives from <see cref="PackagerStrings"/> so that
/// <c>nameof(PackagerText.Key)</c> names a key the catalogue holds.
/// </summary>
public sealed class PackagerText : PackagerStrings
{
    private PackagerText()
    {
    }

    /// <summary>
    /// The text of <paramref name="key"/> in <paramref name="culture"/> (the current UI culture when
    /// null), with the arguments put in its placeholders. A key the catalogue lacks reads as itself.
    /// </summary>
    public static string Format(string key, CultureInfo? culture, params object?[] arguments)
    {
        string text = ResourceManager.GetString(key, culture) ?? key;
        // A text without arguments is returned as it stands, so a brace in it is never taken for a
        // placeholder.
        return arguments.Length == 0 ? text : string.Format(culture ?? CultureInfo.CurrentCulture, text, arguments);
    }

    /// <summary>As <see cref="Format(string, CultureInfo?, object?[])"/> in the current UI culture.</summary>
    public static string Format(string key, params object?[] arguments) => Format(key, null, arguments);
}
