using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Policy page (BUILDER_SPEC.md §4.7): where policy.json is created and edited — the file
/// that travels on a USB key and is the sole abuse-resistance of the protected tunnels.
/// Pure presentation: no code-behind beyond the generated initialisation; the editing lives
/// on <c>PolicyViewModel</c>.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class PolicyView : UserControl
{
    /// <summary>
    /// All policy editing goes through bindings to the view model.
    /// </summary>
    public PolicyView()
    {
        // Loads the policy editor markup and its bindings.
        InitializeComponent();
    }
}
