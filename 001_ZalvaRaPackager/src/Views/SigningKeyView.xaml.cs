using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Signing key page (BUILDER_SPEC.md §4.8): generate the minisign publisher key (offline) and
/// import the binary updates feed. Pure presentation: no code-behind beyond the generated
/// initialisation; the work lives on <c>SigningKeyViewModel</c>.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class SigningKeyView : UserControl
{
    /// <summary>
    /// Key generation and feed import are bound to the view model.
    /// </summary>
    public SigningKeyView()
    {
        // Loads the signing key page markup.
        InitializeComponent();
    }
}
