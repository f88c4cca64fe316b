using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using ZalvaRa.Packaging.ViewModels;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// The tunnel editor dialog body (BUILDER_SPEC.md §4.10 / §5 OQ-7). Data-only: it binds the
/// editor view model; the only code-behind is delegating the router private key's in-memory
/// password box to the model (that secret is write-only, never round-tripped through a binding).
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class TunnelEditorView : UserControl
{
    public TunnelEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so the key is handed over from here. An empty box is
    /// skipped, so clearing the text never wipes a stored key; clearing is only done through the
    /// explicit command.
    /// </summary>
    private void OnRouterKeyChanged(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is TunnelEditorViewModel viewModel && this.RouterKeyBox.Password.Length > 0)
        {
            viewModel.SetRouterPrivateKey(this.RouterKeyBox.Password);
        }
    }

    private void OnClearRouterKey(object sender, RoutedEventArgs e)
    {
        // The box is emptied first, so the change event it raises sees length zero and does not
        // send the old key again.
        this.RouterKeyBox.Clear();
        if (this.DataContext is TunnelEditorViewModel viewModel)
        {
            viewModel.ClearRouterPrivateKeyCommand.Execute(null);
        }
    }
}
