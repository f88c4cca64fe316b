// Stand-in for the update distribution: the signed manifests and the packages published below
// updates/, fetched by ZalvaRa.Core's StaticManifestUpdateSource and UpdateHttpClient.
using System.Net;

namespace ZalvaRa.Stubs;

public sealed partial class ManagementApiStandIn
{
    public const string UpdatesFolder = "updates/";

    private readonly Dictionary<string, byte[]> _updateFiles = new(StringComparer.Ordinal);

    /// <summary>The address the update client is pointed at.</summary>
    public Uri UpdateBaseAddress => new(BaseAddress, UpdatesFolder);

    /// <summary>Publishes a manifest or a package under <see cref="UpdateBaseAddress"/>; returns its address.</summary>
    public Uri PublishUpdateFile(string name, byte[] content)
    {
        lock (_state)
        {
            _updateFiles[name] = content;
        }

        return new Uri(UpdateBaseAddress, name);
    }

    private void MapUpdateRoutes() => Map(HttpMethod.Get, UpdatesFolder + "*", (request, name) =>
    {
        lock (_state)
        {
            return Task.FromResult(_updateFiles.TryGetValue(name, out var content)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) }
                : Answer(HttpStatusCode.NotFound));
        }
    });
}
