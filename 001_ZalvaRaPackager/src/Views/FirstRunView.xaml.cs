using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// First-run wizard (§4.9).
/// Pure presentation: no code-behind beyond the generated initialisation.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class FirstRunView : UserControl
{
    /// <summary>
    /// The wizard steps live in the view model and XAML.
    /// </summary>
    public FirstRunView()
    {
        // Loads the markup that holds the wizard controls and their bindings.
        InitializeComponent();
    }
}
