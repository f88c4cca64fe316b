using System.Globalization;
using System.Resources;

namespace ZalvaRa.Core.Resources;

/// <summary>
/// The texts of Core's message keys: validation failures, <c>.conf</c> issues and the codes
/// the service reports with them.
/// </summary>
public static class LocalizedMessages
{
    private static readonly ResourceManager _resources = new(typeof(LocalizedMessages));

    /// <summary>
    /// The text of <paramref name="key"/> in the current UI culture, formatted with
    /// <paramref name="arguments"/>; a key without text is returned as it stands, and a text
    /// given fewer arguments than it has places for is returned unformatted.
    /// </summary>
    public static string Format(string key, params object?[] arguments)
    {
        ArgumentNullException.ThrowIfNull(key);
        var text = _resources.GetString(key, CultureInfo.CurrentUICulture);
        if (text is null)
        {
            return key;
        }
        try
        {
            return string.Format(CultureInfo.CurrentCulture, text, arguments);
        }
        catch (FormatException)
        {
            // A service-side issue comes with its parser key only, never the rule's bounds.
            return text;
        }
    }
}
