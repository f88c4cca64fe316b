/*
 * Hosts the key installation screen's XAML markup, which InitializeComponent loads when the
 * control is constructed.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvaRa.Wpf.Converters;

namespace ZalvaRa.App.Views;

/// <summary>Key installation.</summary>
internal sealed partial class InstallKeyView : UserControl
{
    public InstallKeyView()
    {
        InitializeComponent();
    }
}
