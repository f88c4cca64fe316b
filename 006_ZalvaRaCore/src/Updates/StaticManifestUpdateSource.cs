namespace ZalvaRa.Core.Updates;

/// <summary>
/// Signed manifests published as static files under a fixed HTTPS address
/// (<see cref="UpdateUrls.ManifestUrl"/>); packages may come from that host or the extra hosts.
/// </summary>
public sealed class StaticManifestUpdateSource : IUpdateSource
{
    private readonly Uri _baseUrl;
    private readonly UpdateHttpClient _http;

    public StaticManifestUpdateSource(Uri baseUrl, IEnumerable<string> extraHosts, UpdateHttpClient http)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentNullException.ThrowIfNull(extraHosts);
        ArgumentNullException.ThrowIfNull(http);
        _baseUrl = baseUrl;
        _http = http;
        AllowedHosts = [baseUrl.IdnHost, .. extraHosts];
    }

    public IReadOnlyCollection<string> AllowedHosts { get; }

    public Task<UpdateFetchResult> FetchManifestAsync(
        string platform, string architecture, string channel, CancellationToken cancellationToken) =>
        _http.FetchAsync(UpdateUrls.ManifestUrl(_baseUrl, platform, architecture, channel),
            UpdateManifestVerifier.MaxManifestBytes, AllowedHosts, cancellationToken);
}
