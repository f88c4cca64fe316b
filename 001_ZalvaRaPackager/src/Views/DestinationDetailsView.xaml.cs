using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// The destination details dialog body (BUILDER_SPEC.md §4.10). Data-only. Key-only access.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class DestinationDetailsView : UserControl
{
    /// <summary>
    /// Opens with keyboard focus inside the dialog, so Escape and the tab order work from the
    /// first key press: the control smoke drives the dialog by key, and sighted keyboard users
    /// got no initial focus either.
    /// </summary>
    public DestinationDetailsView()
    {
        // InitializeComponent must run first: it creates CloseButton, which the Loaded handler
        // focuses.
        InitializeComponent();
        // Focus waits for Loaded because the button cannot take keyboard focus before it is in the
        // visual tree.
        this.Loaded += (_, _) => CloseButton.Focus();
    }
}
