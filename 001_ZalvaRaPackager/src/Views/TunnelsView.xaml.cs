using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Tunnels page (BUILDER_SPEC.md §4.2). Pure presentation: no code-behind beyond the generated
/// initialisation.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class TunnelsView : UserControl
{
    /// <summary>
    /// Tunnel listing and editing are bound to the view model.
    /// </summary>
    public TunnelsView()
    {
        // Loads the tunnels page markup.
        InitializeComponent();
    }
}
