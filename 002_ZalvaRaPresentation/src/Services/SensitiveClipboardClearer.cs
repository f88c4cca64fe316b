using System.Threading;

namespace ZalvaRa.Presentation.Services;

/// <summary>
/// Clears the clipboard a while after a secret was copied to it. The only thing it might
/// overwrite is the same value, because it checks first; and only on the UI thread, since the
/// clipboard API has to be called there.
/// </summary>
public sealed class SensitiveClipboardClearer : IDisposable
{
    /// <summary>How long a copied secret stays on the clipboard before it is cleared.</summary>
    public static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(45);

    private readonly TimeProvider _time;
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeSpan _delay;
    private readonly Lock _lock = new();
    private ITimer? _timer;

    /// <exception cref="ArgumentNullException">
    /// When <paramref name="time"/> or <paramref name="dispatcher"/> is null.
    /// </exception>
    public SensitiveClipboardClearer(
        TimeProvider time,
        IUiDispatcher dispatcher,
        TimeSpan? delay = null)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(dispatcher);

        _time = time;
        _dispatcher = dispatcher;
        _delay = delay ?? DefaultDelay;
    }

    /// <summary>Schedules the clear, replacing a previous one still pending.</summary>
    /// <param name="isStillOurs">
    /// Whether the clipboard still holds what was put there. Checked at clear time, because the
    /// user may have copied something else in the meantime.
    /// </param>
    /// <param name="clear">Clears the clipboard. Called on the UI thread only.</param>
    public void Schedule(Func<bool> isStillOurs, Action clear)
    {
        ArgumentNullException.ThrowIfNull(isStillOurs);
        ArgumentNullException.ThrowIfNull(clear);

        lock (_lock)
        {
            // Only one clear is pending at a time: copying another secret restarts the delay from
            // now, for example a second copy 30 seconds after the first is cleared 45 seconds
            // after the second.
            _timer?.Dispose();
            // One-shot timer: infinite period, so it fires once after the delay.
            _timer = _time.CreateTimer(
                _ => _dispatcher.Post(() =>
                {
                    // If the user copied something else meanwhile, their clipboard is left alone.
                    if (isStillOurs())
                        clear();
                }),
                state: null,
                _delay,
                Timeout.InfiniteTimeSpan);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_lock)
        {
            // Stops a pending clear; after disposal a copied secret stays on the clipboard.
            _timer?.Dispose();
            _timer = null;
        }
    }
}
