/*
 * Downloads update manifests and packages over HTTPS, accepting only allowed hosts, a bounded
 * number of redirects and a byte cap. FetchAsync buffers a manifest in memory, and DownloadAsync
 * streams a package to a caller's stream while feeding a hash. Both go through TransferAsync,
 * which checks each address before requesting it, follows redirects itself and turns status codes
 * into an UpdateFetchResult. CopyAsync then copies the body in chunks and checks the total against
 * the cap and the announced length. A handler that followed redirects on its own would let only
 * the first address be checked, which is why CreateHandler turns that off.
 */
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;

namespace ZalvaRa.Core.Updates;

/// <summary>
/// Fetches update manifests and packages over HTTPS from the allowed hosts only: redirects are
/// followed by hand, each to an allowed host; a missing file is <see cref="UpdateFetchResult.NotPublished"/>;
/// a transfer never goes past its size cap. Time limits come from the callers' tokens.
/// </summary>
public sealed class UpdateHttpClient
{
    /// <summary>
    /// Counts redirects followed, not requests: hop 0 is the first request, so five redirects are
    /// followed and a sixth 3xx answer is refused, for at most six requests.
    /// </summary>
    public const int MaxRedirects = 5;

    /// <summary>
    /// Kept for the lifetime of this client and never disposed here.
    /// </summary>
    private readonly HttpClient _http;

    public UpdateHttpClient(HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
    }

    /// <summary>
    /// The transport: redirects left to this client, no cookies, no decompression, the server
    /// certificate judged by <paramref name="validate"/>.
    /// </summary>
    public static HttpMessageHandler CreateHandler(RemoteCertificateValidationCallback validate) => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = validate },
    };

    /// <summary>Fetches a file of at most <paramref name="maxBytes"/> into memory (a manifest).</summary>
    public async Task<UpdateFetchResult> FetchAsync(
        Uri url, int maxBytes, IReadOnlyCollection<string> allowedHosts, CancellationToken cancellationToken)
    {
        // CopyAsync writes into this buffer, so it never holds more than maxBytes.
        using var memory = new MemoryStream();
        var result = await TransferAsync(url, maxBytes, allowedHosts, memory, null, cancellationToken).ConfigureAwait(false);
        // A successful CopyAsync result carries no bytes, so it is replaced by one holding the
        // buffered copy. Failures pass through unchanged, NotPublished included.
        return result.Succeeded ? UpdateFetchResult.Success(memory.ToArray()) : result;
    }

    /// <summary>
    /// Streams a file of at most <paramref name="maxBytes"/> into <paramref name="destination"/>,
    /// feeding <paramref name="hash"/> on the way (a package).
    /// </summary>
    public Task<UpdateFetchResult> DownloadAsync(
        Uri url, long maxBytes, IReadOnlyCollection<string> allowedHosts, Stream destination, IncrementalHash hash,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(hash);
        return TransferAsync(url, maxBytes, allowedHosts, destination, hash, cancellationToken);
    }

    /// <summary>
    /// maxBytes is a long so package caps can exceed int range; FetchAsync's int cap widens into
    /// it.
    /// </summary>
    private async Task<UpdateFetchResult> TransferAsync(
        Uri url, long maxBytes, IReadOnlyCollection<string> allowedHosts, Stream destination, IncrementalHash? hash,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(allowedHosts);
        try
        {
            for (var hop = 0; ; hop++)
            {
                // Checked on every hop, the first included, so a redirect to another scheme or
                // host is refused before any request is sent to it.
                if (!UpdateUrls.IsAcceptable(url) || !UpdateUrls.IsHostAllowed(url, allowedHosts))
                {
                    return UpdateFetchResult.Fail(UpdateFetchFailure.RedirectRefused, $"The address {url.IdnHost} is not an allowed HTTPS host.");
                }

                using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                var status = (int)response.StatusCode;
                // A redirect without a Location header is not followed; it falls through and fails
                // below as a non-200 status.
                if (status is 301 or 302 or 303 or 307 or 308 && response.Headers.Location is { } location)
                {
                    if (hop >= MaxRedirects)
                    {
                        return UpdateFetchResult.Fail(UpdateFetchFailure.RedirectRefused, "Too many redirects.");
                    }

                    url = new Uri(url, location);
                    continue;
                }

                // 404 and 410 both mean nothing is published, which callers can tell apart from
                // other failures through NotPublished.
                if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                {
                    return UpdateFetchResult.Unpublished($"HTTP {status}.");
                }

                if (status != 200)
                {
                    return UpdateFetchResult.Fail(UpdateFetchFailure.HttpStatus, $"HTTP {status}.");
                }

                // ContentLength is null when no length is announced, and comparing null with a
                // number gives false, so the streaming check in CopyAsync is then the only limit.
                if (response.Content.Headers.ContentLength > maxBytes)
                {
                    return UpdateFetchResult.Fail(UpdateFetchFailure.TooLarge, $"More than {maxBytes} bytes announced.");
                }

                return await CopyAsync(response, maxBytes, destination, hash, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is still live comes from
            // HttpClient's own timeout and counts as a network failure. A cancellation by the
            // caller propagates. Only the exception type name goes into Detail.
            return UpdateFetchResult.Fail(UpdateFetchFailure.Network, exception.GetType().Name);
        }
    }

    private static async Task<UpdateFetchResult> CopyAsync(
        HttpResponseMessage response, long maxBytes, Stream destination, IncrementalHash? hash,
        CancellationToken cancellationToken)
    {
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // Checked before hashing or writing, so the chunk that crosses the cap is never passed
            // on, though the earlier chunks are already in destination.
            if (total > maxBytes)
            {
                return UpdateFetchResult.Fail(UpdateFetchFailure.TooLarge, $"More than {maxBytes} bytes.");
            }

            hash?.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        // A body shorter or longer than the announced length counts as truncated. With no
        // announced length, any total up to the cap succeeds.
        return response.Content.Headers.ContentLength is { } announced && announced != total
            ? UpdateFetchResult.Fail(UpdateFetchFailure.Truncated,
                string.Create(CultureInfo.InvariantCulture, $"{total} of {announced} bytes."))
            : UpdateFetchResult.Success();
    }
}
