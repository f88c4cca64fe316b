using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Policy;

/// <summary>What the policy address answered.</summary>
/// <param name="Token">The policy token fetched; <c>null</c> when unchanged or failed.</param>
/// <param name="EntityTag">The version tag the server gave the token, to ask with next time.</param>
/// <param name="Error">Why the fetch failed; <c>null</c> when it did not.</param>
public sealed record RemotePolicyFetch(string? Token, string? EntityTag, string? Error)
{
    /// <summary>The server has nothing newer than the token already held.</summary>
    public bool NotModified => Token is null && Error is null;
}

/// <summary>
/// Downloads the signed policy from the address of the trust file. The token is only brought
/// back here: verifying it is the resolver's, every time the policy is resolved.
/// </summary>
public sealed class RemotePolicyFetcher
{
    /// <summary>A larger answer is refused: the store reads no larger policy file.</summary>
    public const int MaxTokenBytes = 16 * 1024;

    private readonly HttpClient _http;

    public RemotePolicyFetcher(HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
    }

    /// <summary>
    /// A handler whose server certificates are judged by <paramref name="callback"/>. Redirects are
    /// not followed: the policy comes from the address the trust names, or not at all.
    /// </summary>
    public static HttpMessageHandler CreateHandler(RemoteCertificateValidationCallback callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = { RemoteCertificateValidationCallback = callback },
        };
    }

    /// <summary>
    /// Fetches the token at <paramref name="url"/>, conditionally on <paramref name="entityTag"/>
    /// when one is held. A failure is answered, not thrown; cancellation is thrown.
    /// </summary>
    public async Task<RemotePolicyFetch> FetchAsync(Uri url, string? entityTag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(url);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (entityTag is not null && EntityTagHeaderValue.TryParse(entityTag, out var tag))
        {
            request.Headers.IfNoneMatch.Add(tag);
        }

        try
        {
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                return new RemotePolicyFetch(null, entityTag, null);
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Failed($"http_{(int)response.StatusCode}");
            }
            if (response.Content.Headers.ContentLength > MaxTokenBytes)
            {
                return Failed("too_large");
            }

            var buffer = new byte[MaxTokenBytes + 1];
            var length = 0;
            await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            {
                int read;
                while (length < buffer.Length
                       && (read = await body.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    length += read;
                }
            }
            if (length > MaxTokenBytes)
            {
                return Failed("too_large");
            }
            var content = buffer.AsSpan(0, length).Trim("\r\n\t "u8);
            // Whatever is not a token shape (an error page, an empty body) is a failure, so it
            // never replaces the token already held.
            if (!PolicyJwt.LooksLikeToken(content))
            {
                return Failed("not_a_token");
            }
            return new RemotePolicyFetch(Encoding.ASCII.GetString(content), response.Headers.ETag?.ToString(), null);
        }
        catch (HttpRequestException exception)
        {
            return Failed(exception.HttpRequestError.ToString());
        }
        catch (IOException)
        {
            return Failed("io");
        }
    }

    private static RemotePolicyFetch Failed(string error) => new(null, null, error);
}
