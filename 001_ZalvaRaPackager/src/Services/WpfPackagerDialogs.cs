using System.Diagnostics;
using System.Windows;
using ZalvaRa.Packager.Views;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Packaging.ViewModels;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// The Packager's own dialogs, modal over the window the delegate names at the time of each call.
/// </summary>
internal sealed class WpfPackagerDialogs : IPackagerDialogs
{
    private readonly Func<Window?> _owner;

    public WpfPackagerDialogs(Func<Window?> owner) => _owner = owner;

    public Task<PasswordEntry?> AskPasswordAsync(PasswordPrompt prompt, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var dialog = new PasswordDialog(prompt);
        return Task.FromResult(Show(dialog) ? dialog.Entry : null);
    }

    /// <summary>The choice stays on the picker; true when the operator chose a user.</summary>
    public Task<bool> PickDirectoryUserAsync(DirectoryPickerViewModel picker, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Show(new DirectoryPickerDialog(picker)));
    }

    /// <summary>The address opens in the operator's browser.</summary>
    public void OpenHelp(Uri address)
    {
        ArgumentNullException.ThrowIfNull(address);
        Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }

    private bool Show(Window dialog)
    {
        // An owner that is not shown yet cannot own a dialog; the dialog then stands alone.
        if (_owner() is { IsVisible: true } owner)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        return dialog.ShowDialog() == true;
    }
}
