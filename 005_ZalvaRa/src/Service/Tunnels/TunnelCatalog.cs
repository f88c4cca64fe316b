using ZalvaRa.Core.Tunnels;
using ZalvaRa.Platform.Tunnel;

namespace ZalvaRa.Service.Tunnels;

/// <summary>
/// The tunnels stored locally, addressed by display name as well as by ID.
/// </summary>
public sealed class TunnelCatalog
{
    private readonly ILocalTunnelStore _store;

    public TunnelCatalog(ILocalTunnelStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>
    /// All tunnels with their display names, ordered by display name.
    /// </summary>
    public async Task<IReadOnlyList<TunnelEntry>> ListAsync(CancellationToken cancellationToken)
    {
        // IDs come from the store; each one is then loaded only to read its display name.
        var ids = await _store.ListAsync(cancellationToken).ConfigureAwait(false);
        var entries = new List<TunnelEntry>(ids.Count);

        foreach (var id in ids)
        {
            // The ID stands in as display name whenever the configuration cannot be read.
            var displayName = id;
            try
            {
                // The loaded configuration is needed only for its name and is disposed at the end
                // of the try block.
                using var configuration = await _store
                    .TryLoadAsync(id, cancellationToken)
                    .ConfigureAwait(false);
                if (configuration is null)
                {
                    // A tunnel removed between listing and loading is left out rather than listed
                    // under its ID.
                    continue;
                }

                displayName = configuration.EffectiveDisplayName;
            }
            catch (InvalidDataException)
            {
                // A file whose contents no longer parse is still listed,
                // under its ID.
            }

            entries.Add(new TunnelEntry(id, displayName));
        }

        // The order follows TunnelDisplayName.Comparer, the comparer that pairs with
        // TunnelDisplayName.AreSame.
        return entries
            .OrderBy(
                entry => entry.DisplayName,
                TunnelDisplayName.Comparer)
            .ToList();
    }

    /// <summary>
    /// The tunnel with this display name, or <c>null</c> if there is none.
    /// </summary>
    public async Task<TunnelEntry?> FindByDisplayNameAsync(
        string displayName,
        CancellationToken cancellationToken)
    {
        // Every stored tunnel is loaded here, so a lookup costs as much as a full listing.
        var entries = await ListAsync(cancellationToken).ConfigureAwait(false);
        return entries.FirstOrDefault(
            entry => TunnelDisplayName.AreSame(entry.DisplayName, displayName));
    }

    /// <summary>
    /// An ID derived from <paramref name="displayName"/> that is not the one
    /// of a stored tunnel.
    /// </summary>
    public async Task<string> NewIdAsync(string displayName, CancellationToken cancellationToken)
    {
        // The generated ID is not reserved. It stays free only until something is saved under it,
        // so it should be used before another call to this method.
        var ids = await _store.ListAsync(cancellationToken).ConfigureAwait(false);
        return TunnelIdGenerator.Generate(
            displayName,
            candidate => ids.Contains(candidate, StringComparer.OrdinalIgnoreCase));
    }
}

/// <summary>
/// A stored tunnel: its ID and the display name it was stored under.
/// </summary>
public sealed record TunnelEntry(string Id, string DisplayName);
