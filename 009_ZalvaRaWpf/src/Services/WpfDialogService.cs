using System.Windows;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Wpf.Views;

namespace ZalvaRa.Wpf.Services;

/// <summary>
/// Shows the <see cref="ConfirmDialog"/> over the application's window, or centred on the screen
/// while that window is hidden (a prompt raised from the tray).
/// </summary>
public sealed class WpfDialogService : IDialogService
{
    private readonly Func<Window?> _owner;

    /// <param name="owner">Read on each dialog, because the window may be created after this service.</param>
    public WpfDialogService(Func<Window?> owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
    }

    public Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(Show(request, cancellationToken));
    }

    /// <summary>An empty cancel text puts the dialog in information mode, with only the OK button.</summary>
    public Task<bool> AcknowledgeAsync(string title, string message, string okText, CancellationToken cancellationToken)
        => Task.FromResult(Show(new ConfirmationRequest(title, message, okText, string.Empty), cancellationToken));

    private bool Show(ConfirmationRequest request, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        var owner = _owner();
        var overOwnWindow = owner is { IsVisible: true };
        var dialog = new ConfirmDialog(request)
        {
            AppearsOverOwnWindow = overOwnWindow,
            Owner = overOwnWindow ? owner : null,
            WindowStartupLocation = overOwnWindow ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };

        // A cancelled wait closes the dialog, which then answers false.
        using var registration = cancellationToken.Register(() => dialog.Dispatcher.BeginInvoke(dialog.Close));
        return dialog.ShowDialog() == true;
    }
}
