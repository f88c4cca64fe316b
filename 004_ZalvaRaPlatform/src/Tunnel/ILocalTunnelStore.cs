/*
 * Defines a cancellable store of tunnel configurations keyed by name: it lists names, loads one or
 * null, saves, and deletes with a boolean result.
 */
using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Platform.Tunnel;

public interface ILocalTunnelStore
{
    Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken);

    Task<TunnelConfiguration?> TryLoadAsync(string name, CancellationToken cancellationToken);

    Task SaveAsync(TunnelConfiguration configuration, CancellationToken cancellationToken);

    Task<bool> DeleteAsync(string name, CancellationToken cancellationToken);
}
