/*
 * Hosts the home screen's XAML markup, loaded by InitializeComponent in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvaRa.Wpf.Converters;

namespace ZalvaRa.App.Views;

/// <summary>Home screen.</summary>
internal sealed partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
