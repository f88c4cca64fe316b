/*
 * Code-behind for the error panel control. It only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalvaRa.Wpf.Views;

public sealed partial class ErrorPanel : UserControl
{
    public ErrorPanel() => InitializeComponent();
}
