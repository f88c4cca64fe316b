using System.Windows;
using System.Windows.Input;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Wpf.Views;

public sealed partial class ConfirmDialog : Window
{
    /// <summary>
    /// Whether the dialog appears over its own window. Only then, and only for a request that is
    /// not destructive, does the confirm button become the default button.
    /// </summary>
    public bool AppearsOverOwnWindow { get; init; } = true;

    public ConfirmDialog(ConfirmationRequest request)
    {
        InitializeComponent();
        DataContext = request;
        IsDestructive = request.IsDestructive;
        // An empty CancelText puts the dialog in information mode, with only the confirm button
        // left.
        if (request.CancelText.Length == 0)
        {
            // Information mode: no Cancel button, so Escape closes the dialog instead.
            CancelButton.Visibility = Visibility.Collapsed;
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }

        // The confirm button is default in exactly one placement: the window has a real
        // owner (AppearsOverOwnWindow) AND the dialog is not destructive. A destructive
        // dialog focuses Cancel instead.
        Loaded += (_, _) =>
        {
            if (IsDestructive)
            {
                CancelButton.Focus();
            }
            else if (FocusesConfirm(IsDestructive, AppearsOverOwnWindow))
            {
                ConfirmButton.IsDefault = true;
                ConfirmButton.Focus();
            }
        };
    }

    /// <summary>
    /// Captured once from the request so the Loaded handler does not read the DataContext again.
    /// </summary>
    private bool IsDestructive { get; }

    /// <summary>
    /// Whether the confirm button takes focus and becomes the default button, testable without
    /// constructing a Window.
    /// </summary>
    public static bool FocusesConfirm(bool isDestructive, bool appearsOverOwnWindow)
        => !isDestructive && appearsOverOwnWindow;

    /// <summary>
    /// Setting DialogResult closes a dialog opened with ShowDialog and makes it return true; Cancel
    /// gets its false result through IsCancel.
    /// </summary>
    private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;
}
