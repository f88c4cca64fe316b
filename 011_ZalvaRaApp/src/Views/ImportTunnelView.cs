/*
 * Hosts the tunnel import screen's XAML markup, loaded by InitializeComponent in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.App.Views;

/// <summary>Tunnel import.</summary>
internal sealed partial class ImportTunnelView : UserControl
{
    public ImportTunnelView()
    {
        InitializeComponent();
    }
}
