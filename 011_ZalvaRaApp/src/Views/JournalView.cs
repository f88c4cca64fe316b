/*
 * Hosts the event journal's XAML markup, loaded by InitializeComponent in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.App.Views;

/// <summary>Event journal.</summary>
internal sealed partial class JournalView : UserControl
{
    public JournalView()
    {
        InitializeComponent();
    }
}
