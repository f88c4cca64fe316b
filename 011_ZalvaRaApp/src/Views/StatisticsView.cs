using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.App.Views;

/// <summary>Statistics and recent sessions.</summary>
internal sealed partial class StatisticsView : UserControl
{
    /// <summary>
    /// Layout is in StatisticsView.xaml; there is no code-behind logic.
    /// </summary>
    public StatisticsView()
    {
        InitializeComponent();
    }
}
