using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Codebehind of <see cref="SignInView"/>. The password is read from the
/// <see cref="PasswordBox"/> by the window that hosts the view.
/// </summary>
internal sealed partial class SignInView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the XAML, including both password boxes, which the host
    /// reads directly.
    /// </summary>
    public SignInView() => InitializeComponent();
}
