using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using ZalvaRa.Packaging.ViewModels;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// Devices page (BUILDER_SPEC.md §4.3). Pure presentation except one justified piece:
/// moving focus into the detail card, which <see cref="DevicesViewModel.DetailRequested"/>
/// signals from the row controls. The card fills with a binding update in the same dispatcher
/// pass, so focus is deferred by one pass to land on the refreshed controls.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "XAML initialisation class.")]
internal sealed partial class DevicesView : UserControl
{
    /// <summary>
    /// The page this view is subscribed to, kept so the same instance can be unsubscribed later;
    /// null while detached.
    /// </summary>
    private DevicesViewModel? _followed;

    public DevicesView()
    {
        InitializeComponent();

        // The handler follows the page only while the view is attached: the short-lived,
        // freshly built view subscribes on load and lets go on unload, and the page builds
        // one card per key, so attaching permanently from the constructor would leak.
        this.DataContextChanged += OnDataContextChanged;
        // Unsubscribing on unload stops the page's event from keeping a discarded view alive.
        this.Unloaded += (_, _) => Follow(null);
        // Subscribes again on load, because the same view can be unloaded and later loaded again.
        this.Loaded += (_, _) => Follow(this.DataContext as DevicesViewModel);
    }

    /// <summary>Follows a page swapped in while the view is attached.</summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unload does not fire when a shown view's context is replaced directly.
        Follow(e.NewValue as DevicesViewModel);
    }

    /// <summary>
    /// Moves the single subscription from the old page to the new one, so there is at most one at a
    /// time. Passing null only detaches, and passing the same page again does not double-subscribe.
    /// </summary>
    private void Follow(DevicesViewModel? page)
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
        // Loaded priority runs after the binding pass that fills the card, so focus reaches the
        // refreshed controls rather than the old ones.
        this.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            (System.Action)(() =>
            {
                this.DetailsCard.BringIntoView();
                if (e.IsEdit)
                {
                    // Edit opens: the first field awaits input. View leaves focus where the
                    // operator put it, on the row button that opened the card.
                    this.ArchitectureBox.Focus();
                }
            }));
    }
}
