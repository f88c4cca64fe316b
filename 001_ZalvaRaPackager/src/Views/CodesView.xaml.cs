using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Where codes for a new client are produced and a client's own request is answered; the two
/// codes are shown at once so one machine can install and return the other without reselecting.
/// </summary>
internal sealed partial class CodesView : UserControl
{
    /// <summary>
    /// Both sets of input boxes stay on screen together, so one can be used without clearing the
    /// other.
    /// </summary>
    public CodesView() => InitializeComponent();
}
