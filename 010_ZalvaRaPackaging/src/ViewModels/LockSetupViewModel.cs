using CommunityToolkit.Mvvm.ComponentModel;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Packaging.Resources;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// A selectable lock mode with its display label (the rules of which mode
/// asks for what live in <see cref="LocalLock"/>).
/// </summary>
public sealed record LockModeOption(LocalLockMode Mode, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// A lock mode and its proofs: the screen-agnostic core of choosing how the
/// configurator is locked. A password is entered and confirmed; a PIN is
/// entered once.
///
/// The screens type their proofs into <see cref="Password"/> and
/// <see cref="Pin"/> (one field per proof); each view binds its own
/// controls to these properties.
/// </summary>
public sealed partial class LockSetupViewModel : ObservableObject
{
    private readonly System.Globalization.CultureInfo _culture;

    /// <summary>
    /// Changing the mode changes which proofs are required, so the dependent properties are raised
    /// with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsPassword), nameof(NeedsPin), nameof(IsWeak), nameof(Problem), nameof(IsComplete))]
    private LockModeOption _selected;

    public LockSetupViewModel(System.Globalization.CultureInfo culture, LocalLockMode current = LocalLockMode.Password)
    {
        _culture = culture;
        Options =
        [
            new LockModeOption(LocalLockMode.Password, PackagerText.Format("Lock_ModePassword", culture)),
            new LockModeOption(LocalLockMode.PasswordAndPin, PackagerText.Format("Lock_ModePasswordPin", culture)),
            new LockModeOption(LocalLockMode.Pin, PackagerText.Format("Lock_ModePin", culture)),
            new LockModeOption(LocalLockMode.None, PackagerText.Format("Lock_ModeNone", culture)),
        ];
        // First throws if current has no matching option, so every LocalLockMode passed in must
        // appear in Options.
        _selected = Options.First(option => option.Mode == current);
        // Problem is computed rather than stored, so a change to any secret has to raise its
        // notification by hand, or IsComplete would go stale.
        foreach (var entry in new[] { Password, PasswordConfirm, Pin })
        {
            entry.Changed += (_, _) =>
            {
                OnPropertyChanged(nameof(Problem));
                OnPropertyChanged(nameof(IsComplete));
            };
        }
    }

    /// <summary>The modes the screens offer, with their labels.</summary>
    public IReadOnlyList<LockModeOption> Options { get; }

    /// <summary>The master password (and its confirmation), never echoed.</summary>
    public SecretEntry Password { get; } = new();
    public SecretEntry PasswordConfirm { get; } = new();

    /// <summary>The lock PIN, never echoed.</summary>
    public SecretEntry Pin { get; } = new();

    public bool NeedsPassword => LocalLock.NeedsPassword(Selected.Mode);
    public bool NeedsPin => LocalLock.NeedsPin(Selected.Mode);
    public bool IsWeak => LocalLock.IsWeak(Selected.Mode);

    /// <summary>The warning about the mode carrying no proof (and no key).</summary>
    public string WeakWarning => PackagerText.Format("Lock_WeakModeWarning", _culture);

    /// <summary>The reason the choice cannot be applied yet, empty when it can.</summary>
    public string Problem
    {
        get
        {
            // Checks stop at the first problem: length, then confirmation, then PIN, so one
            // message is shown at a time.
            if (NeedsPassword && !LocalLock.IsPasswordAcceptable(Password.Value))
            {
                return PackagerText.Format("Lock_PasswordTooShort", _culture);
            }
            // The mismatch is only checked once the password itself is acceptable, and uses an
            // ordinal comparison so case or culture never makes two entries equal.
            if (NeedsPassword && !string.Equals(Password.Value, PasswordConfirm.Value, StringComparison.Ordinal))
            {
                return PackagerText.Format("Lock_PasswordMismatch", _culture);
            }
            if (NeedsPin && !LocalLock.IsPinAcceptable(Pin.Value))
            {
                return PackagerText.Format("Lock_PinTooShort", _culture);
            }
            return string.Empty;
        }
    }

    /// <summary>Whether the chosen lock can be applied now.</summary>
    public bool IsComplete => Problem.Length == 0;

    /// <summary>
    /// The proofs to apply, each present only for a mode that asks for it.
    /// </summary>
    internal string? PasswordValue => NeedsPassword ? Password.Value : null;
    /// <summary>
    /// A proof typed for a mode and left behind after switching modes is never applied.
    /// </summary>
    internal string? PinValue => NeedsPin ? Pin.Value : null;

    /// <summary>Forgets the entered proofs.</summary>
    public void Clear()
    {
        // The confirmation is cleared as well, so a later password cannot match a stale
        // confirmation.
        Password.Clear();
        PasswordConfirm.Clear();
        Pin.Clear();
    }
}
