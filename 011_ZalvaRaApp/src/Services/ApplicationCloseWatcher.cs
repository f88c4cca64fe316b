using System.Security.AccessControl;
using ZalvaRa.Platform.Windows.Sessions;

namespace ZalvaRa.App.Services;

/// <summary>
/// Waits on the service's <see cref="ApplicationCloseSignal"/>, which the installer sets to make the
/// running apps quit before an upgrade.
/// </summary>
internal sealed class ApplicationCloseWatcher : IDisposable
{
    private readonly EventWaitHandle? _signal;
    private RegisteredWaitHandle? _wait;

    private ApplicationCloseWatcher(EventWaitHandle? signal, Action close)
    {
        _signal = signal;
        if (signal is not null)
        {
            _wait = ThreadPool.RegisterWaitForSingleObject(
                signal, (_, _) => close(), null, Timeout.Infinite, executeOnlyOnce: true);
        }
    }

    /// <summary>
    /// Starts waiting; <paramref name="close"/> runs once, on a pool thread. Without the event (the
    /// service is not running, or could not create it) nothing is watched: upgrades then close the
    /// app through the Restart Manager.
    /// </summary>
    public static ApplicationCloseWatcher Start(string pipeName, Action close)
    {
        ArgumentNullException.ThrowIfNull(close);

        // Interactive users may only wait on the service's event, so only that right is asked for.
        return new ApplicationCloseWatcher(
            EventWaitHandleAcl.TryOpenExisting(ApplicationCloseSignal.NameOf(pipeName), EventWaitHandleRights.Synchronize, out var signal)
                ? signal
                : null,
            close);
    }

    public void Dispose()
    {
        _wait?.Unregister(null);
        _wait = null;
        _signal?.Dispose();
    }
}
