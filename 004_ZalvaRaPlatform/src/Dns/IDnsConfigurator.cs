/*
 * Declares an async contract for applying DNS servers and search domains to a named interface, and
 * reverting them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace ZalvaRa.Platform.Dns;

public interface IDnsConfigurator
{
    Task ApplyAsync(string interfaceName, DnsSettings settings, CancellationToken ct);
    /// <summary>
    /// Revert receives only the interface name, with no settings.
    /// </summary>
    Task RevertAsync(string interfaceName, CancellationToken ct);
}

public sealed record DnsSettings(
    IReadOnlyList<IPAddress> Servers,
    IReadOnlyList<string> SearchDomains);
