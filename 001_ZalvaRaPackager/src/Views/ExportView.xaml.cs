using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Export page (BUILDER_SPEC.md §5). Pure presentation: the bundle path fills by binding
/// from the view model's properties; there is no code-behind beyond the generated
/// initialisation (the Alt+1… selection behaviour in <c>ShellView</c> drives focus).
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class ExportView : UserControl
{
    /// <summary>
    /// Bindings carry the bundle path; nothing is set here.
    /// </summary>
    public ExportView()
    {
        // Loads the markup that holds every control and binding of the page.
        InitializeComponent();
    }
}
