using System.Globalization;
using System.Resources;

namespace ZalvaRa.Cli;

/// <summary>The CLI's texts in the current UI culture, from CliText.resx and its translations.</summary>
internal sealed class CliText
{
    private static readonly ResourceManager _resources = new(typeof(CliText));

    /// <summary>The text of <paramref name="key"/>; a key without text is returned as it stands.</summary>
    public string Get(string key) => _resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
