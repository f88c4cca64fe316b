namespace ZalvaRa.Core.Updates;

/// <summary>
/// The update source of a build that names no manifest address: updates would come from the
/// management server, which this version does not ask, so every check answers
/// <see cref="UpdateFetchFailure.SchemeNotSupported"/>.
/// </summary>
public sealed class ServerUpdateSource : IUpdateSource
{
    public IReadOnlyCollection<string> AllowedHosts { get; } = [];

    public Task<UpdateFetchResult> FetchManifestAsync(
        string platform, string architecture, string channel, CancellationToken cancellationToken) =>
        Task.FromResult(UpdateFetchResult.Fail(UpdateFetchFailure.SchemeNotSupported,
            "This build names no update address."));
}
