using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// The destination editor dialog body (BUILDER_SPEC.md §4.10). Data-only.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class DestinationEditorView : UserControl
{
    /// <summary>
    /// Opens with keyboard focus inside the dialog, so Escape and the tab order work from the
    /// first key press: the control smoke drives the dialog by key, and sighted keyboard users
    /// got no initial focus either.
    /// </summary>
    public DestinationEditorView()
    {
        // Builds NameBox from the XAML; the Loaded handler below depends on it existing.
        InitializeComponent();
        // Focus lands on the name field after Loaded, once the control is in the tree and can take
        // focus.
        this.Loaded += (_, _) => NameBox.Focus();
    }
}
