using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Codebehind of <see cref="WelcomeEditorView"/> — purely declarative.
/// </summary>
internal sealed partial class WelcomeEditorView : UserControl
{
    /// <summary>
    /// Only builds the XAML tree; the eight boxes are read by the host.
    /// </summary>
    public WelcomeEditorView() => InitializeComponent();
}
