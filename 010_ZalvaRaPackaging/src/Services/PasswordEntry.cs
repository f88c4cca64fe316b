using System;

namespace ZalvaRa.Packaging.Services;

/// <summary>
/// A password as typed on screen, with its confirmation where one was asked for.
/// </summary>
public sealed class PasswordEntry
{
    /// <summary>
    /// A null password is refused at once; a null confirmation is allowed and means no second box
    /// was shown.
    /// </summary>
    public PasswordEntry(string password, string? confirmation)
    {
        Password = password ?? throw new ArgumentNullException(nameof(password));
        // Kept as typed, even when it differs from the password; comparing the two is left to
        // whoever reads the entry.
        Confirmation = confirmation;
    }

    /// <summary>
    /// The password, as typed and with nothing added.
    /// </summary>
    public string Password { get; }

    /// <summary>
    /// What was typed to match it, where there was a second box; null where there was not.
    /// </summary>
    public string? Confirmation { get; }

    /// <summary>
    /// Deliberately not the password, so that printing this never reveals it.
    /// </summary>
    public override string ToString() => "PasswordEntry { Password = **** }";
}
