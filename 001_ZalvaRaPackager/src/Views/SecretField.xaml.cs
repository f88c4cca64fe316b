/*
 * Code-behind that only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

internal sealed partial class SecretField : UserControl
{
    public SecretField()
        => InitializeComponent();
}
