using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Codebehind of <see cref="TunnelNameView"/>. The name is typed into
/// <c>NameBox</c>.
/// </summary>
internal sealed partial class TunnelNameView : UserControl
{
    /// <summary>
    /// Only builds the XAML tree; the name is read from NameBox by whoever hosts the view.
    /// </summary>
    public TunnelNameView() => InitializeComponent();
}
