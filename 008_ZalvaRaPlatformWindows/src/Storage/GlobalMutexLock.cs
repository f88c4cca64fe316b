/*
 * Serializes work across processes with a named mutex in the Windows global namespace. Open
 * creates or opens the mutex once per instance, with an access list for SYSTEM, Administrators and
 * the process user, and rejects an existing object whose owner is none of these. Each
 * TryAcquireAsync call starts a background thread that waits on the mutex or the token up to the
 * timeout. That thread completes the task with a releaser, with null on timeout, or as cancelled.
 * Because only the owning thread may release a mutex, the thread blocks until the releaser is
 * disposed and then releases it.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>Owns a mutex in the global namespace whose access list admits only trusted identities.</summary>
public sealed class GlobalMutexLock : IInterProcessLock
{
    private readonly string _name;
    private readonly TimeSpan _timeout;
    private readonly Lock _open = new();
    private Mutex? _mutex;
    private bool _disposed;

    public GlobalMutexLock(string name, TimeSpan timeout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Index 7 is the length of the "Global\" prefix, so "Global\a" passes and "Global\a\b" is
        // rejected.
        if (!name.StartsWith(@"Global\", StringComparison.Ordinal) || name.IndexOf('\\', 7) >= 0)
            throw new ArgumentException("The name must be in the global namespace, without another backslash.", nameof(name));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);
        _name = name;
        _timeout = timeout;
    }

    public static string NameOf(string pipeName, string purpose)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        // For pipe "p" and purpose "write" this gives Global\p.write; a backslash in either part
        // makes the constructor reject the name.
        return $@"Global\{pipeName}.{purpose}";
    }

    public Task<IDisposable?> TryAcquireAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Mutex mutex = Open();
        // Continuations run asynchronously, so the caller's code after the await never runs on the
        // holder thread, which only waits and then releases.
        TaskCompletionSource<IDisposable?> acquired = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread holder = new(() => Hold(mutex, acquired, cancellationToken)) { IsBackground = true, Name = "Inter-process lock" };
        holder.Start();
        return acquired.Task;
    }

    public void Dispose()
    {
        using Lock.Scope scope = _open.EnterScope();
        _disposed = true;
        _mutex?.Dispose();
        _mutex = null;
    }

    private static MutexSecurity Security(SecurityIdentifier? processUser)
    {
        MutexSecurity security = new();
        // Inherited rules are blocked and discarded, so only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        // SYSTEM and Administrators always get full control.
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            MutexRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            MutexRights.FullControl, AccessControlType.Allow));
        // When the process already runs as SYSTEM, its rule exists above and is not added twice.
        if (processUser is not null && !processUser.IsWellKnown(WellKnownSidType.LocalSystemSid))
            security.AddAccessRule(new MutexAccessRule(processUser, MutexRights.FullControl, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// An unreadable owner arrives as null and is never trusted.
    /// </summary>
    public static bool IsTrustedOwner(SecurityIdentifier? owner, SecurityIdentifier? processUser)
        => owner is not null && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
            || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || processUser is not null && owner == processUser);

    private void Hold(Mutex mutex, TaskCompletionSource<IDisposable?> acquired, CancellationToken cancellationToken)
    {
        bool owns;
        try
        {
            // WaitAny returns 0 only for the mutex, 1 for cancellation and WaitTimeout on timeout,
            // so only 0 means ownership.
            owns = WaitHandle.WaitAny([mutex, cancellationToken.WaitHandle], _timeout) == 0;
        }
        catch (AbandonedMutexException ex) when (ex.MutexIndex == 0)
        {
            // An abandoned mutex still belongs to this thread once the wait returns.
            owns = true;
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            // Callers get the same exception type as from the owner check in Open.
            acquired.TrySetException(new UnauthorizedAccessException(
                "The inter-process lock is no longer available.", ex));
            return;
        }

        if (!owns)
        {
            // When the wait ends without ownership, a cancelled token yields a cancelled task;
            // otherwise the task completes with null.
            if (cancellationToken.IsCancellationRequested) acquired.TrySetCanceled(cancellationToken);
            else acquired.TrySetResult(null);
            return;
        }

        // The holder thread owns the mutex, so it is the one that releases it.
        using ManualResetEventSlim released = new();
        acquired.TrySetResult(new Releaser(released));
        // The handle stays held until the owner of this lock releases it.
        released.Wait();
        // If Dispose closed the handle while the lock was held, the release error is ignored and
        // the thread ends.
        try { mutex.ReleaseMutex(); }
        catch (Exception ex) when (ex is ObjectDisposedException or ApplicationException) { }
    }

    private Mutex Open()
    {
        using Lock.Scope scope = _open.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // One handle is shared by every acquire on this instance until Dispose.
        if (_mutex is not null) return _mutex;
        using WindowsIdentity current = WindowsIdentity.GetCurrent();
        SecurityIdentifier? processUser = current.User;
        // Another process may have created the global name first. Verify that an existing object has a trusted owner.
        Mutex mutex = MutexAcl.Create(false, _name, out bool createdNew, Security(processUser));
        if (!createdNew)
        {
            SecurityIdentifier? owner;
            try
            {
                owner = mutex.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException)
            {
                owner = null;
            }
            // An existing mutex created by another identity is closed here and never returned or
            // cached.
            if (!IsTrustedOwner(owner, processUser))
            {
                mutex.Dispose();
                throw new UnauthorizedAccessException("The inter-process lock is held by an object of another owner.");
            }
        }
        _mutex = mutex;
        return mutex;
    }

    private sealed class Releaser(ManualResetEventSlim released) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose sets the event, so the holder thread is woken once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) released.Set();
        }
    }
}
