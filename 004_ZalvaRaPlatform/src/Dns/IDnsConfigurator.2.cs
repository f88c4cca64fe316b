/*
 * Declares cancellable, asynchronous application and reversal of DNS settings for a named network
 * interface.
 */
namespace ZalvaRa.Platform.Dns;

public interface IDnsConfigurator
{
    Task ApplyAsync(string interfaceName, DnsSettings settings, CancellationToken cancellationToken);

    Task RevertAsync(string interfaceName, CancellationToken cancellationToken);
}
