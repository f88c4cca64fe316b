// Stand-in for the vendor's management API (an outside server this project cannot have): an
// in-process HttpMessageHandler with in-memory state that does the work of the server. The clients
// define the routes (ZalvaRa.Core DeviceApiClient, UpdateHttpClient, StaticManifestUpdateSource;
// the install-key download of 005's InstallKeyFetcher; the diagnostics upload); this class follows
// them. Each area's routes are in their own partial file.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalvaRa.Stubs;

/// <summary>
/// The management API, served in process. Hand it to an <see cref="HttpClient"/> and point the
/// client at <see cref="BaseAddress"/>.
/// </summary>
public sealed partial class ManagementApiStandIn : HttpMessageHandler
{
    private readonly List<(HttpMethod Method, string Route, Func<HttpRequestMessage, string, Task<HttpResponseMessage>> Handler)> _routes = [];

    /// <summary>Guards the in-memory state of every area.</summary>
    private readonly object _state = new();

    public ManagementApiStandIn()
    {
        MapDeviceRoutes();
        MapInstallKeyRoutes();
        MapUpdateRoutes();
        MapDiagnosticsRoutes();
        MapConfiguratorRoutes();
    }

    /// <summary>The address every route is below: this machine, never an outside host.</summary>
    public Uri BaseAddress { get; } = new("https://localhost/");

    /// <summary>The configurator routes of the Packager, in their own file.</summary>
    partial void MapConfiguratorRoutes();

    /// <summary>
    /// Serves <paramref name="route"/> (relative to <see cref="BaseAddress"/>; a trailing <c>*</c>
    /// matches any rest, which the handler receives).
    /// </summary>
    public void Map(HttpMethod method, string route, Func<HttpRequestMessage, string, Task<HttpResponseMessage>> handler) =>
        _routes.Add((method, route, handler));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var uri = request.RequestUri!;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || !string.Equals(uri.IdnHost, BaseAddress.IdnHost, StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpRequestException($"No route to {uri.Scheme}://{uri.IdnHost}.");
        }

        var path = uri.AbsolutePath.StartsWith(BaseAddress.AbsolutePath, StringComparison.Ordinal)
            ? uri.AbsolutePath[BaseAddress.AbsolutePath.Length..]
            : uri.AbsolutePath;
        foreach (var (method, route, handler) in _routes)
        {
            if (method != request.Method)
            {
                continue;
            }

            if (route.EndsWith('*') && path.StartsWith(route[..^1], StringComparison.Ordinal))
            {
                return handler(request, path[(route.Length - 1)..]);
            }

            if (string.Equals(route, path, StringComparison.Ordinal))
            {
                return handler(request, string.Empty);
            }
        }

        return Task.FromResult(Answer(HttpStatusCode.NotFound, new JsonObject { ["code"] = "not_found" }));
    }

    /// <summary>An answer with a JSON body, or none.</summary>
    public static HttpResponseMessage Answer(HttpStatusCode status, JsonNode? body = null) => new(status)
    {
        Content = body is null
            ? new ByteArrayContent([])
            : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
    };

    /// <summary>The JSON object a request carries; null when it carries none.</summary>
    public static async Task<JsonObject?> ReadJsonAsync(HttpRequestMessage request)
    {
        var text = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync().ConfigureAwait(false);
        return text.Length == 0 ? null : JsonNode.Parse(text) as JsonObject;
    }
}
