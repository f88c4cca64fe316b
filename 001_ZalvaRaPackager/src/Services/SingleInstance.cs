namespace ZalvaRa.Packager.Services;

/// <summary>
/// A named mutex held for the life of the process, so a second copy for the same data folder knows
/// it is second. It is released on the thread that took it, the interface thread.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <summary>The name in this session's namespace; copies in other sessions do not see it.</summary>
    public static string NameFor(string dataFolder) => @"Local\" + dataFolder + ".Packager";

    /// <summary>The held name, or null when another copy already holds it.</summary>
    public static SingleInstance? TryAcquire(string name)
    {
        var mutex = new Mutex(initiallyOwned: true, name, out var createdNew);
        if (createdNew)
        {
            return new SingleInstance(mutex);
        }

        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
