using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Destinations page (BUILDER_SPEC.md §4.10). Pure presentation: no code-behind beyond the
/// generated initialisation.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class DestinationsView : UserControl
{
    /// <summary>
    /// The XAML binds everything; this constructor only loads the markup.
    /// </summary>
    public DestinationsView()
    {
        // Without this call the page shows nothing, because every control and binding comes from
        // the XAML.
        InitializeComponent();
    }
}
