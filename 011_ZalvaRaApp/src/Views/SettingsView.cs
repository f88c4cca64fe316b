using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.App.Views;

/// <summary>Settings.</summary>
internal sealed partial class SettingsView : UserControl
{
    /// <summary>
    /// Layout is in SettingsView.xaml; there is no code-behind logic.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
    }
}
