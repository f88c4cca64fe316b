/*
 * Declares how an update manifest is fetched for a platform, architecture and channel, the hosts a
 * source allows and the kinds of fetch failure.
 */
using ZalvaRa.Core.Crypto.Signing;

namespace ZalvaRa.Core.Updates;

public enum UpdateFetchFailure
{
    None,
    Network,
    Timeout,
    HttpStatus,
    RedirectRefused,
    TooLarge,
    Truncated,
    SchemeNotSupported,
    PackageMissing,
}

public interface IUpdateSource
{
    IReadOnlyCollection<string> AllowedHosts { get; }

    Task<UpdateFetchResult> FetchManifestAsync(
        string platform,
        string architecture,
        string channel,
        CancellationToken cancellationToken);
}
