/*
 * Hands a hosting page's collection to this bar through a bindable ItemsSource dependency
 * property; the wrapper just stores and reads the registered value.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

internal sealed partial class FilterBar : UserControl
{
    // Settable items source, fed from the hosting page.
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(FilterBar), new PropertyMetadata(null));

    public FilterBar() => InitializeComponent();

    public IEnumerable? ItemsSource
    {
        // The cast is nullable because the registered default is null.
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }
}
