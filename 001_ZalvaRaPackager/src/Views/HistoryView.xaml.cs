using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using ZalvaRa.Packaging.ViewModels;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// History page (BUILDER_SPEC.md §4.5): the loaded local history; the <c>S-history</c> screen
/// also scans removable volumes (batch plan B-adds.1). Pure presentation except one justified
/// piece: moving focus into the detail card, which
/// <see cref="HistoryViewModel.DetailRequested"/> signals from the row controls. The card
/// fills with a binding update in the same dispatcher pass, so focus is deferred by one pass
/// to land on the refreshed controls.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class HistoryView : UserControl
{
    /// <summary>
    /// The page currently subscribed to, so it can be released on unload or when the context
    /// changes; null while detached.
    /// </summary>
    private HistoryViewModel? _followed;

    public HistoryView()
    {
        InitializeComponent();

        // See DevicesView: follow the page only while the view is attached.
        this.DataContextChanged += OnDataContextChanged;
        // Releases the page on unload so its event holds no reference to this view.
        this.Unloaded += (_, _) => Follow(null);
        // Subscribes again when the same view is loaded again.
        this.Loaded += (_, _) => Follow(this.DataContext as HistoryViewModel);
    }

    /// <summary>Follows a page swapped in while the view is attached.</summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unload does not fire when a shown view's context is replaced directly.
        Follow(e.NewValue as HistoryViewModel);
    }

    /// <summary>
    /// Keeps exactly one subscription: it always detaches the previous page before attaching the
    /// new one, and null only detaches.
    /// </summary>
    private void Follow(HistoryViewModel? page)
    {
        if (_followed is not null)
        {
            _followed.DetailRequested -= OnDetailRequested;
        }

        _followed = page;
        if (page is not null)
        {
            page.DetailRequested += OnDetailRequested;
        }
    }

    private void OnDetailRequested(object? sender, DetailRequestedEventArgs e)
    {
        // Deferred to Loaded priority so the card has been refilled by binding before it is
        // scrolled into view. Unlike devices, focus stays where the operator left it.
        this.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            (System.Action)(() => this.DetailsCard.BringIntoView()));
    }
}
