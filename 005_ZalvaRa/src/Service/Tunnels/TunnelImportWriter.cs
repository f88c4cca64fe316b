using ZalvaRa.Core.Tunnels;
using ZalvaRa.Platform.Tunnel;

namespace ZalvaRa.Service.Tunnels;

/// <summary>
/// Stores configurations taken elsewhere as service tunnels.
/// </summary>
public sealed class TunnelImportWriter
{
    private readonly ILocalTunnelStore _store;

    public TunnelImportWriter(ILocalTunnelStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>
    /// Stores the configurations, overwriting stored tunnels with the same
    /// display name. If anything fails, what has been stored before is taken
    /// back; the returned transaction can do the same afterwards, when the
    /// caller has to revert for a reason of its own.
    /// </summary>
    public async Task<TunnelImportTransaction> StoreAsync(
        IReadOnlyList<TunnelConfiguration> configurations,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configurations);

        var catalog = new TunnelCatalog(_store);
        var existing = await catalog.ListAsync(cancellationToken).ConfigureAwait(false);
        var usedIds = new HashSet<string>(
            existing.Select(entry => entry.Id),
            StringComparer.OrdinalIgnoreCase);

        // Names and replacements are decided before anything is stored, so an
        // import can neither replace one of its own tunnels nor bring its
        // configurations under IDs that collide.
        var planned = new List<(TunnelConfiguration Configuration, bool Replaced)>();
        var claimedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var configuration in configurations)
        {
            var displayName = configuration.EffectiveDisplayName;
            var previous = existing.FirstOrDefault(
                entry => !claimedIds.Contains(entry.Id)
                    && TunnelDisplayName.AreSame(entry.DisplayName, displayName));

            // Reusing the ID of the tunnel with the same display name makes the save overwrite
            // that tunnel.
            var id = previous?.Id ?? TunnelIdGenerator.Generate(displayName, usedIds.Contains);
            // Adding the ID here keeps later configurations in this batch from being given the
            // same new ID.
            usedIds.Add(id);
            claimedIds.Add(id);

            // A copy is stored so that the ID becomes the Name while the display name is carried
            // separately.
            var stored = new TunnelConfiguration
            {
                Name = id,
                DisplayName = displayName,
                Interface = configuration.Interface,
                Peers = configuration.Peers
            };
            planned.Add((stored, previous is not null));
        }

        var transaction = new TunnelImportTransaction(_store);
        try
        {
            foreach (var (configuration, replaced) in planned)
            {
                // The replaced configuration is loaded just before it is overwritten. If it cannot
                // be read, null is recorded and a rollback deletes the ID.
                var previous = replaced
                    ? await TryLoadAsync(configuration.Name, cancellationToken).ConfigureAwait(false)
                    : null;

                // Recording comes before SaveAsync, so a save that fails partway is still undone.
                transaction.Record(configuration.Name, previous);
                await _store.SaveAsync(configuration, cancellationToken).ConfigureAwait(false);
                transaction.Stored.Add(new StoredTunnel(configuration, replaced));
            }
        }
        catch
        {
            // CancellationToken.None keeps the cancellation that may have caused the failure from
            // also stopping the rollback.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        return transaction;
    }

    private async Task<TunnelConfiguration?> TryLoadAsync(
        string id,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.TryLoadAsync(id, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            // An unreadable file is overwritten anyway; there is no
            // configuration to keep for a rollback.
            return null;
        }
    }
}
