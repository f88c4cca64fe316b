using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Asks for the password and/or PIN the stored enrollment is locked with, and opens it.
/// </summary>
public sealed partial class UnlockViewModel : PackagerPageViewModel
{
    private readonly ILogger _logger;
    private LocalLockMode _mode;

    public UnlockViewModel(PackagerSession session) : base(session)
    {
        _logger = Environment.Loggers.CreateLogger<UnlockViewModel>();

        // Both entries notify the command, because CanUnlock depends on whether each holds a
        // value.
        Password.Changed += (_, _) => UnlockCommand.NotifyCanExecuteChanged();
        Pin.Changed += (_, _) => UnlockCommand.NotifyCanExecuteChanged();
    }

    public SecretEntry Password { get; } = new();
    public SecretEntry Pin { get; } = new();

    /// <summary>Fires once the stored enrollment has been unlocked and opened.</summary>
    public event EventHandler? Unlocked;

    /// <summary>Fires when the stored enrollment is missing or has been wiped.</summary>
    public event EventHandler? Erased;

    public override string Title => Text("Unlock_Title", Environment.ProductName);
    public override bool RequiresSession => false;

    public bool NeedsPassword => LocalLock.NeedsPassword(_mode);
    public bool NeedsPin => LocalLock.NeedsPin(_mode);

    /// <summary>
    /// Prepares for the lock's mode. A password-free lock is opened first, so it never asks at all.
    /// Returns true once there is nothing left to unlock.
    /// </summary>
    public bool Prepare()
    {
        Error = null;
        Password.Clear();
        Pin.Clear();

        byte[]? blob = Session.StoredBlob(out bool proven);
        // A missing or unreadable mode falls back to asking for a password, so an unknown lock is
        // never treated as password-free.
        _mode = blob is null ? LocalLockMode.Password : LocalLock.ReadMode(blob) ?? LocalLockMode.Password;
        OnPropertyChanged(nameof(NeedsPassword));
        OnPropertyChanged(nameof(NeedsPin));

        // Only a mode of None is opened without input; any other mode returns false and waits for
        // the user.
        return _mode == LocalLockMode.None && Attempt();
    }

    [RelayCommand(CanExecute = nameof(CanUnlock))]
    private void Unlock() => Attempt();

    private bool CanUnlock() => (!NeedsPassword || Password.HasValue) && (!NeedsPin || Pin.HasValue);

    private bool Attempt()
    {
        // The blob is read again on each attempt, because an earlier wipe may have removed it
        // since Prepare ran.
        byte[]? blob = Session.StoredBlob(out bool proven);
        if (blob is null)
        {
            Erased?.Invoke(this, EventArgs.Empty);
            return false;
        }

        LocalUnlockResult result = Session.Lock.TryUnlock(blob, NeedsPassword ? Password.Value : null, NeedsPin ? Pin.Value : null, out byte[]? content);
        PackagerLog.LocalUnlock(_logger, result);
        // The entries are cleared after every attempt, whatever the result, so a refused secret
        // must be typed again.
        Password.Clear();
        Pin.Clear();

        switch (result)
        {
            case LocalUnlockResult.Unlocked:
                // Unlocked guarantees content is set; proven is passed through as read
                // alongside this same blob.
                string? problem = Session.Open(content!, proven);
                if (problem is not null)
                {
                    // The lock opened, but what it guards is unusable.
                    ShowMessage(Text(problem == "configuration_api_address_refused" ? "Unlock_ApiAddressRefused" : "Unlock_Damaged"), problem, null);
                    return false;
                }
                Unlocked?.Invoke(this, EventArgs.Empty);
                return true;

            case LocalUnlockResult.Refused:
                ShowMessage(Text("Unlock_AttemptsLeft", Session.Lock.AttemptsLeft), "unlock_refused", null);
                return false;

            case LocalUnlockResult.Wiped:
                // Erased is raised before the message is shown, so listeners can react to the loss
                // of the enrollment first.
                Erased?.Invoke(this, EventArgs.Empty);
                ShowMessage(Text("Unlock_Wiped"), "unlock_wiped", null);
                return false;

            default:
                ShowMessage(Text("Unlock_Damaged"), "unlock_damaged", null);
                return false;
        }
    }
}
