using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>The local display of a one-time secret.</summary>
public sealed partial class OneTimeSecretViewModel : ObservableObject, IDisposable
{
    private readonly PackagerEnvironment _environment;
    private readonly ILogger _logger;
    private string? _value;
    private string _kind = string.Empty;

    /// <summary>Initializes a new instance of the <see cref="OneTimeSecretViewModel"/> class.</summary>
    /// <param name="environment">The runtime environment.</param>
    public OneTimeSecretViewModel(PackagerEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        _environment = environment;
        _logger = environment.Loggers.CreateLogger<OneTimeSecretViewModel>();
    }

    /// <summary>Gets the field that displays the one-time secret.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasValue))]
    private SecretFieldViewModel? _field;

    /// <summary>Gets a value indicating whether a one-time secret is currently shown.</summary>
    public bool HasValue => Field is not null;

    /// <summary>Gets the user's notice for the one-time secret.</summary>
    public string Notice =>
        PackagerText.Format("Action_ShownOnce", _environment.Culture);

    /// <summary>Displays the one-time secret until it is cleared.</summary>
    /// <param name="value">The secret value.</param>
    /// <param name="label">The field label.</param>
    /// <param name="kind">The secret type.</param>
    public void Show(string value, string label, string kind)
    {
        // An empty or null value throws before the current secret is cleared.
        ArgumentException.ThrowIfNullOrEmpty(value);
        // Any earlier field is disposed and dropped first, so only one secret is ever shown and
        // the old field cannot keep reading the new value.
        Clear();
        _value = value;
        _kind = kind;
        // The field reads the value through a callback rather than a copy, so once Clear sets it
        // to null the field has nothing left to reveal or copy.
        Field = new SecretFieldViewModel(
            label,
            () => _value,
            null,
            _environment.Clipboard,
            _environment.Time,
            _environment.Dispatcher,
            action => PackagerLog.SecretAction(_logger, _kind, action));
    }

    /// <summary>Clears and disposes the one-time secret.</summary>
    public void Clear()
    {
        // The value is dropped before the field is disposed, so a read during disposal already
        // finds null.
        _value = null;
        Field?.Dispose();
        // Setting the field to null also raises the HasValue change, telling the view the secret
        // is gone.
        Field = null;
    }

    /// <summary>Disposes the one-time secret.</summary>
    public void Dispose() =>
        Clear();

    /// <summary>Returns a redacted display of the one-time secret.</summary>
    public override string ToString() =>
        "OneTimeSecret { Value = **** }";
}
