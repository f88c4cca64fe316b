using ZalvaRa.Core.Tunnels;
using ZalvaRa.Platform.Tunnel;

namespace ZalvaRa.Service.Tunnels;

/// <summary>
/// The set of mutations applied by one import, with whatever is needed to
/// take it back.
/// </summary>
public sealed class TunnelImportTransaction : IDisposable
{
    private readonly ILocalTunnelStore _store;
    private readonly List<(string Id, TunnelConfiguration? Previous)> _undo = new();

    /// <summary>
    /// What has been stored until now.
    /// </summary>
    public List<StoredTunnel> Stored { get; } = new();

    internal TunnelImportTransaction(ILocalTunnelStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Takes all applied mutations back, newest first.
    /// </summary>
    public async Task RollbackAsync(CancellationToken cancellationToken)
    {
        // Undoing newest first means that, for any ID recorded more than once, the earliest
        // recorded state is the one that ends up stored.
        for (var index = _undo.Count - 1; index >= 0; index--)
        {
            var (id, previous) = _undo[index];
            try
            {
                if (previous is null)
                {
                    // A null previous means the ID was new to the store, so undoing it deletes the
                    // tunnel.
                    await _store.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _store.SaveAsync(previous, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException
                || exception is System.Security.Cryptography.CryptographicException
                || exception is ArgumentException
                || exception is OperationCanceledException)
            {
                // Rollback is best-effort: one step that cannot be undone
                // must not keep the others from being undone.
            }
        }

        // Configurations are disposed only after every restore, because SaveAsync above still
        // reads them.
        foreach (var (_, previous) in _undo)
        {
            previous?.Dispose();
        }

        // Clearing the list keeps a later Dispose from disposing these configurations a second
        // time.
        _undo.Clear();
        Stored.Clear();
    }

    /// <summary>
    /// Releases the configurations that were kept for rollback. Leaves the
    /// mutations in place.
    /// </summary>
    public void Dispose()
    {
        foreach (var (_, previous) in _undo)
        {
            previous?.Dispose();
        }

        // Stored is kept, since the mutations it describes stay in place.
        _undo.Clear();
    }

    internal void Record(string id, TunnelConfiguration? previous)
    {
        // The transaction takes ownership of previous and disposes it in RollbackAsync or Dispose.
        _undo.Add((id, previous));
    }
}
