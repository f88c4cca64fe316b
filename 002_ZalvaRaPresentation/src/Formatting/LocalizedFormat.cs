/*
 * Fills composite format templates using the current culture for numbers and dates.
 */
namespace ZalvaRa.Presentation.Formatting;

public static class LocalizedFormat
{
    public static string Format(string template, params object[] arguments)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, template, arguments);
}
