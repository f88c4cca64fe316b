using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.App.Views;

/// <summary>Tunnel list.</summary>
internal sealed partial class TunnelsView : UserControl
{
    /// <summary>
    /// Layout is in TunnelsView.xaml; there is no code-behind logic.
    /// </summary>
    public TunnelsView()
    {
        InitializeComponent();
    }
}
