using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Holds one copyable secret: a masked display, a timed reveal, and a
/// copy that writes to the clipboard and reports back.
/// </summary>
public sealed partial class SecretFieldViewModel : ObservableObject, IDisposable
{
    /// <summary>How long a reveal lasts before the field hides itself.</summary>
    public static readonly TimeSpan RevealDuration = TimeSpan.FromSeconds(60);

    private readonly Func<string> _secret;
    private readonly Func<string> _masked;
    private readonly IClipboardService _clipboard;
    private readonly TimeProvider _time;
    private readonly IUiDispatcher _dispatcher;
    private readonly Action<string>? _audit;

    private ITimer? _timer;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayText)), NotifyPropertyChangedFor(nameof(RevealText))]
    public partial bool IsRevealed { get; set; }

    [ObservableProperty]
    public partial string CopyFeedback { get; set; } = string.Empty;

    /// <param name="secret">The unmasked secret.</param>
    /// <param name="masked">The displayed form, or <c>null</c> for a fixed mask.</param>
    /// <param name="audit">Told <c>reveal</c> or <c>copy</c> when one of those happens; never the value.</param>
    public SecretFieldViewModel(string label, Func<string> secret, Func<string>? masked,
        IClipboardService clipboard, TimeProvider time, IUiDispatcher dispatcher, Action<string>? audit = null)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(secret);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(dispatcher);
        Label = label;
        _secret = secret;
        // A null mask getter still yields null, so DisplayText falls back to the fixed mask text.
        _masked = masked ?? (() => null!);
        _clipboard = clipboard;
        _time = time;
        _dispatcher = dispatcher;
        _audit = audit;
    }

    /// <summary>What the field is about.</summary>
    public string Label { get; }

    /// <summary>Whether there is anything to show.</summary>
    public bool HasValue => !string.IsNullOrEmpty(_secret());

    /// <summary>What is on screen: the no-value text when empty, the mask when hidden, the value when revealed.</summary>
    public string DisplayText =>
        !HasValue ? PackagerStrings.Secret_None
        : IsRevealed ? _secret() ?? string.Empty
        : _masked() ?? PackagerStrings.Secret_Mask;

    /// <summary>The reveal control's own label.</summary>
    public string RevealText => IsRevealed ? PackagerStrings.Secret_Hide : PackagerStrings.Secret_Show;

    /// <summary>
    /// Hides the value and stops the auto-hide timer.
    /// </summary>
    public void Hide()
    {
        _timer?.Dispose();
        _timer = null;
        IsRevealed = false;
    }

    /// <summary>
    /// Hides the value and recomputes everything shown from the secret.
    /// </summary>
    public void Refresh()
    {
        // Hiding first means a changed secret is never shown unmasked until the user reveals it
        // again.
        Hide();
        OnPropertyChanged(nameof(HasValue));
        OnPropertyChanged(nameof(DisplayText));
        // HasValue is computed from the secret, so the commands must be told to re-evaluate it
        // whenever it may have changed.
        ToggleRevealCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Hides and stops the timer.</summary>
    public void Dispose() => Hide();

    [RelayCommand(CanExecute = nameof(HasValue))]
    private void ToggleReveal()
    {
        if (IsRevealed)
        {
            Hide();
            return;
        }
        IsRevealed = true;
        _audit?.Invoke("reveal");
        // Any earlier timer is dropped first so only one pending hide exists at a time.
        _timer?.Dispose();
        // The timer fires once after RevealDuration and never repeats; its callback runs off the
        // UI thread, so the hide is posted through the dispatcher rather than run in place.
        _timer = _time.CreateTimer(
            _ => _dispatcher.Post(Hide),
            null, RevealDuration, Timeout.InfiniteTimeSpan);
    }

    [RelayCommand(CanExecute = nameof(HasValue))]
    private async Task CopyAsync(CancellationToken cancellationToken)
    {
        // The secret is read again here because it may have emptied since CanExecute was last
        // evaluated; an empty value copies nothing and records no audit entry.
        var value = _secret();
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        await _clipboard.SetTextAsync(value, sensitive: true, cancellationToken);
        // The audit and the feedback happen only after the clipboard write completes; a failed or
        // cancelled write records neither.
        _audit?.Invoke("copy");
        CopyFeedback = PackagerStrings.Secret_Copied;
    }
}
