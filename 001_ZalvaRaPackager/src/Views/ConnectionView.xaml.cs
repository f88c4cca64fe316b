using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// The one place this program makes a network connection of its own.
/// </summary>
internal sealed partial class ConnectionView : UserControl
{
    /// <summary>
    /// Tenant selection is kept here, next to the connection that the choice depends on.
    /// </summary>
    public ConnectionView() => InitializeComponent();
}
