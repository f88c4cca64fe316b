/*
 * Lists the display names of locally stored tunnels that the package record counts as coming from
 * a package. Each entry is checked against the package origins and the current policy's lock state
 * for that entry.
 */
using System.Security.Cryptography;
using ZalvaRa.Core.Policy;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Service.Policy;

namespace ZalvaRa.Service.Tunnels;

public sealed class PackageTunnelNames
{
    private readonly PackageTunnelRecord _record;
    private readonly TunnelCatalog _catalog;
    private readonly ITunnelPolicyProvider _tunnelPolicy;

    public PackageTunnelNames(
        PackageTunnelRecord record,
        ILocalTunnelStore store,
        ITunnelPolicyProvider tunnelPolicy)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(tunnelPolicy);
        _record = record;
        // The catalog wraps the given store and is created once per instance.
        _catalog = new TunnelCatalog(store);
        _tunnelPolicy = tunnelPolicy;
    }

    public async Task<IReadOnlyList<string>> ReadAsync(CancellationToken cancellationToken)
    {
        // Origins are read first, and failures here are not caught, unlike the catalog read below.
        var origins = await _record.ReadAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<TunnelEntry> entries;
        // If the store cannot be read or decrypted, the result is an empty list; exceptions of
        // other types still propagate.
        try
        {
            entries = await _catalog.ListAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or InvalidDataException or CryptographicException)
        {
            return [];
        }

        // The policy is read once, so every entry is judged against the same snapshot.
        var policy = _tunnelPolicy.Current.Policy;
        return entries
            .Where(entry => PackageTunnelRecord.IsFromPackage(
                origins,
                entry.Id,
                entry.DisplayName,
                policy.IsLocked(entry.Id, entry.DisplayName)))
            .Select(entry => entry.DisplayName)
            .ToList();
    }
}
