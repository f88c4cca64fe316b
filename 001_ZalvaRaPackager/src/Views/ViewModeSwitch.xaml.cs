using System.Windows;
using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// The switch that flips the editor between its views. It owns nothing: the
/// flag it shows is bound to its host.
/// </summary>
internal sealed partial class ViewModeSwitch : UserControl
{
    /// <summary>
    /// Whether the card view is shown. Binds two-way by default, so the
    /// host's flag follows the switch.
    /// </summary>
    public static readonly DependencyProperty IsCardViewProperty =
        DependencyProperty.Register(
            nameof(IsCardView),
            typeof(bool),
            typeof(ViewModeSwitch),
            new FrameworkPropertyMetadata(
                false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// The toggle binds to IsCardView by ElementName, so no DataContext is needed here.
    /// </summary>
    public ViewModeSwitch() => InitializeComponent();

    public bool IsCardView
    {
        // The registered default is false, so an unbound switch starts on the step view.
        get => (bool)GetValue(IsCardViewProperty);
        set => SetValue(IsCardViewProperty, value);
    }
}
