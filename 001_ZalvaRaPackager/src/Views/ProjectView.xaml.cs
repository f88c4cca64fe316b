using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Project and build page (BUILDER_SPEC.md §4.1). Pure presentation: no code-behind beyond
/// the generated initialisation (the Alt+1… selection behaviour in <c>ShellView</c> drives
/// focus).
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class ProjectView : UserControl
{
    /// <summary>
    /// Focus comes from the shell's selection behaviour, not from this view.
    /// </summary>
    public ProjectView()
    {
        // Loads the markup that holds every control of the page.
        InitializeComponent();
    }
}
