using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Codebehind of <see cref="UnlockView"/>. The password is read from the
/// <see cref="PasswordBox"/> by the window that hosts the view.
/// </summary>
internal sealed partial class UnlockView : UserControl
{
    /// <summary>
    /// Builds the XAML tree; the password and PIN are read from the two boxes by the host.
    /// </summary>
    public UnlockView() => InitializeComponent();
}
