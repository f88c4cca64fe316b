using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.App.Views;

/// <summary>Tunnel editor.</summary>
internal sealed partial class TunnelEditorView : UserControl
{
    /// <summary>
    /// Layout is in TunnelEditorView.xaml; there is no code-behind logic.
    /// </summary>
    public TunnelEditorView()
    {
        InitializeComponent();
    }
}
