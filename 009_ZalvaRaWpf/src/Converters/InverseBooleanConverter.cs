using System.Globalization;
using System.Windows.Data;

namespace ZalvaRa.Wpf.Converters;

/// <summary>Turns a flag around both ways, for the second of two radio buttons over one flag.</summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;
}
