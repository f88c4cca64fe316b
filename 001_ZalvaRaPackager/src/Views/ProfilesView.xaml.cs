/*
 * Hosts the profiles markup; the constructor only loads its XAML components.
 */
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

internal sealed partial class ProfilesView : UserControl
{
    public ProfilesView() => InitializeComponent();
}
