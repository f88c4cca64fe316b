namespace ZalvaRa.App.Services;

/// <summary>
/// One copy of the app per Windows session. The first copy holds a session-local mutex; a later
/// launch finds it taken, signals the first copy's activation event (when asked to) and exits.
/// Both names are derived from the service's pipe name but in the session's own namespace, so they
/// never meet the service's pipe or another user's copy.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activation;
    private RegisteredWaitHandle? _listener;

    private SingleInstance(Mutex mutex, EventWaitHandle activation)
    {
        _mutex = mutex;
        _activation = activation;
    }

    /// <summary>
    /// Takes the instance lock, or returns null when another copy holds it; then, with
    /// <paramref name="activate"/>, that copy is asked to bring its window forward.
    /// </summary>
    public static SingleInstance? TryAcquire(string pipeName, bool activate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);

        // The handle alone marks the running copy, so no thread has to own the mutex.
        var mutex = new Mutex(false, $@"Local\{pipeName}.App", out var createdNew);
        var activation = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\{pipeName}.App.Activate");
        if (createdNew)
        {
            return new SingleInstance(mutex, activation);
        }

        if (activate)
        {
            activation.Set();
        }

        activation.Dispose();
        mutex.Dispose();
        return null;
    }

    /// <summary>Calls <paramref name="activated"/>, on a pool thread, each time a later launch asks for the window.</summary>
    public void ListenForActivation(Action activated)
    {
        ArgumentNullException.ThrowIfNull(activated);
        _listener = ThreadPool.RegisterWaitForSingleObject(
            _activation, (_, _) => activated(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public void Dispose()
    {
        _listener?.Unregister(null);
        _listener = null;
        _activation.Dispose();
        _mutex.Dispose();
    }
}
