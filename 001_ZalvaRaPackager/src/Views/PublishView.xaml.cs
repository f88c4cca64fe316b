using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Publish page (BUILDER_SPEC.md §4.11). Pure presentation: no code-behind
/// beyond the generated initialisation.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class PublishView : UserControl
{
    /// <summary>
    /// Publishing is driven entirely through bindings.
    /// </summary>
    public PublishView()
    {
        // Loads the publish page markup and its bindings.
        InitializeComponent();
    }
}
