using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

// Creates new access from a chosen source: user, identifiers, device, profile and validity.
internal sealed partial class NewAccessView : UserControl
{
    /// <summary>
    /// Only the generated initialisation; the fields live in the markup.
    /// </summary>
    public NewAccessView() => InitializeComponent();
}
