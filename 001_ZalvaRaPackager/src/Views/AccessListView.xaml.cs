using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Reporting installations and pending codes together, so one filter and one search cover both.
/// </summary>
internal sealed partial class AccessListView : UserControl
{
    /// <summary>
    /// Only one search box is needed, because both kinds of entry are listed in the same view.
    /// </summary>
    public AccessListView() => InitializeComponent();
}
