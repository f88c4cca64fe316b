using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.App.Views;

/// <summary>Help, contact and diagnostics.</summary>
internal sealed partial class SupportView : UserControl
{
    /// <summary>
    /// Layout is in SupportView.xaml; there is no code-behind logic.
    /// </summary>
    public SupportView()
    {
        InitializeComponent();
    }
}
