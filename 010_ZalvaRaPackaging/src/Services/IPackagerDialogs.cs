using System;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRa.Packaging.ViewModels;

namespace ZalvaRa.Packaging.Services;

/// <summary>Asks for a password, runs the directory picker, and opens help.</summary>
public interface IPackagerDialogs
{
    /// <summary>
    /// Null result means no password entry was returned.
    /// </summary>
    Task<PasswordEntry?> AskPasswordAsync(PasswordPrompt prompt, CancellationToken cancellationToken);
    /// <summary>
    /// The bool reports the picker outcome; the selection itself stays on the picker view model.
    /// </summary>
    Task<bool> PickDirectoryUserAsync(DirectoryPickerViewModel picker, CancellationToken cancellationToken);
    void OpenHelp(Uri address);
}
