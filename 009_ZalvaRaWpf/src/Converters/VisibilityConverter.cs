using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZalvaRa.Wpf.Converters;

/// <summary>
/// Shows an element for <see langword="true"/>, a non-empty text or any other value, and collapses it
/// for <see langword="false"/>, an empty text or null; the parameter <c>Not</c> turns this around.
/// </summary>
public sealed class VisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var shown = value switch
        {
            null => false,
            bool flag => flag,
            string text => text.Length > 0,
            _ => true,
        };

        return shown != string.Equals(parameter as string, "Not", StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
