namespace ZalvaRa.Packaging.Services;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// A secret held in memory. Its text representation never carries the
/// value, so a log formatting it cannot leak the secret. A prefilled value
/// is flagged as such until the first edit.
/// </summary>
public sealed class SecretEntry : ObservableObject
{
    private string _value = string.Empty;

    public event EventHandler? Changed;

    /// <summary>
    /// Raised by <see cref="Clear"/>.
    /// </summary>
    public event EventHandler? Cleared;

    /// <summary>
    /// Whether a value is held.
    /// </summary>
    public bool HasValue => _value.Length > 0;

    /// <summary>
    /// The value, readable only within the assembly.
    /// </summary>
    internal string Value => _value;

    public void Set(string value)
    {
        // A null value is held as empty.
        var next = value ?? string.Empty;
        // Setting the same value raises nothing and keeps the prefilled flag.
        if (string.Equals(next, _value, StringComparison.Ordinal))
        {
            return;
        }

        // Any real change counts as an edit, so the value is no longer prefilled.
        IsPrefilled = false;
        _value = next;
        OnPropertyChanged(nameof(HasValue));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised when the entry is prefilled, so a status surface can say so.
    /// </summary>
    public event EventHandler? Prefilled;

    /// <summary>
    /// Fills the entry with a value it stands for until edited.
    /// </summary>
    public void Prefill(string value)
    {
        Set(value);
        // Set clears the flag first, so it is raised here afterwards; an empty value is never
        // marked prefilled.
        IsPrefilled = _value.Length > 0;
        Prefilled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Whether the value was prefilled and has not been edited since.
    /// </summary>
    public bool IsPrefilled { get; private set; }

    /// <summary>
    /// Hands the value to a caller that shows it.
    /// </summary>
    public void ShowIn(Action<string> show)
    {
        ArgumentNullException.ThrowIfNull(show);
        show(_value);
    }

    /// <summary>
    /// Drops the value and raises <see cref="Cleared"/>.
    /// </summary>
    public void Clear()
    {
        Set(string.Empty);
        Cleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A fixed text, so formatting the entry never reveals the value.
    /// </summary>
    public override string ToString() => "SecretEntry { Value = **** }";
}
