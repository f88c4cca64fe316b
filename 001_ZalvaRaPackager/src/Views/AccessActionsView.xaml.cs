using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Blocking and unblocking a reporting installation, and how many days a pending code stays good.
/// </summary>
internal sealed partial class AccessActionsView : UserControl
{
    /// <summary>
    /// The days box sets how long a pending code stays valid; this view holds no logic of its own.
    /// </summary>
    public AccessActionsView() => InitializeComponent();
}
