namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>Serializes an operation among processes and users.</summary>
public interface IInterProcessLock : IDisposable
{
    /// <summary>
    /// Acquires the lock. Returns <see langword="null"/> when it was not acquired within the
    /// backend's wait interval — failing closed, never proceeding without it. Disposing the
    /// returned token releases the lock.
    /// </summary>
    Task<IDisposable?> TryAcquireAsync(CancellationToken cancellationToken);
}
