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
    /// <paramref name="arguments"/>; a key without text is returned as it stands.
    /// </summary>
    public static string Format(string key, params object?[] arguments)
    {
        ArgumentNullException.ThrowIfNull(key);
        var text = _resources.GetString(key, CultureInfo.CurrentUICulture);
        return text is null ? key : string.Format(CultureInfo.CurrentCulture, text, arguments);
    }
}
