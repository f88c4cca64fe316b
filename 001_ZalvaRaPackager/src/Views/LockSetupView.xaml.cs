using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

// Sets the administrator unlock - a mode, a password with its confirmation, and a PIN.
internal sealed partial class LockSetupView : UserControl
{
    /// <summary>
    /// Only the generated initialisation; all four inputs live in the markup.
    /// </summary>
    public LockSetupView() => InitializeComponent();
}
