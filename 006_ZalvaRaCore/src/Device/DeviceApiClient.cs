/*
 * Posts JSON bodies to four device endpoints resolved below a base address that always ends with a
 * slash. The device token is attached as a bearer header for sync and unlink only. SendAsync is
 * the one path every call takes: it builds the request, reads a size-capped body into a JsonObject
 * and maps the HTTP status onto a DeviceCallStatus. Succeeded then takes the challenge, token and
 * sync data out of a success body by member name. Transport, IO, JSON and timeout failures become
 * a Network answer, while a cancellation the caller asked for still propagates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvaRa.Core.Device;

/// <summary>
/// The device endpoints of the management API over HTTPS, below the base address: JSON bodies,
/// the device token as a bearer token. Every outcome comes back as a <see cref="DeviceApiAnswer"/>;
/// a transport failure is <see cref="DeviceCallStatus.Network"/>, never an exception.
/// </summary>
public sealed class DeviceApiClient : IDeviceApi
{
    public const string ChallengePath = "device/challenge";
    public const string ReportPath = "device/report";
    public const string SyncPath = "device/sync";
    public const string UnlinkPath = "device/unlink";

    /// <summary>The largest answer read: a sync can carry a deployment package.</summary>
    public const int MaxAnswerLength = 2 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly Uri _baseAddress;
    private readonly TimeProvider _time;

    public DeviceApiClient(HttpClient http, Uri baseAddress, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(baseAddress);
        ArgumentNullException.ThrowIfNull(time);
        _http = http;
        // Relative paths resolve below the base only when it ends with a slash.
        _baseAddress = baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/");
        _time = time;
    }

    /// <summary>
    /// IdnHost gives an internationalised host name in its ASCII (punycode) form.
    /// </summary>
    public string Host => _baseAddress.IdnHost;

    public Task<DeviceApiAnswer> ChallengeAsync(string locator, CancellationToken cancellationToken) =>
        SendAsync(ChallengePath, null, new JsonObject { ["locator"] = locator }, cancellationToken);

    public Task<DeviceApiAnswer> ReportAsync(
        string locator, string result, string challenge, string deviceHash, string proof,
        CancellationToken cancellationToken) =>
        SendAsync(ReportPath, null, new JsonObject
        {
            ["locator"] = locator,
            ["result"] = result,
            ["challenge"] = challenge,
            ["deviceHash"] = deviceHash,
            ["proof"] = proof,
        }, cancellationToken);

    public Task<DeviceApiAnswer> SyncAsync(DeviceToken token, long serial, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);
        return SendAsync(SyncPath, token, new JsonObject { ["serial"] = serial }, cancellationToken);
    }

    public Task<DeviceApiAnswer> UnlinkAsync(DeviceToken token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);
        // Unlink sends an empty object, so the body is "{}" and never empty.
        return SendAsync(UnlinkPath, token, new JsonObject(), cancellationToken);
    }

    private async Task<DeviceApiAnswer> SendAsync(
        string path, DeviceToken? token, JsonObject body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, path))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
        }

        try
        {
            // ResponseHeadersRead lets ReadAsync look at the declared length before any of the
            // body is buffered.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // The body is read for failures too, because an error answer carries its "code"
            // member.
            var answer = await ReadAsync(response, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return Succeeded(status, answer);
            }

            // 401 and 403 map to Unauthorized, 429 to RateLimited and 503 to Unavailable. Any
            // other status below 500, for example 404, 422 or a 3xx, is Refused. Remaining 5xx
            // answers such as 500 or 502 count as Network, like a transport failure.
            return new DeviceApiAnswer
            {
                Status = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => DeviceCallStatus.Unauthorized,
                    HttpStatusCode.TooManyRequests => DeviceCallStatus.RateLimited,
                    HttpStatusCode.ServiceUnavailable => DeviceCallStatus.Unavailable,
                    _ when status < 500 => DeviceCallStatus.Refused,
                    _ => DeviceCallStatus.Network,
                },
                HttpStatus = status,
                Code = Text(answer, "code"),
                RetryAfter = RetryAfter(response.Headers.RetryAfter),
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException without caller cancellation is the HttpClient timeout and
            // becomes Network. JsonException comes from parsing a malformed body.
            return new DeviceApiAnswer { Status = DeviceCallStatus.Network };
        }
    }

    /// <summary>A successful answer with what its body carries: a challenge, a token or a sync.</summary>
    private static DeviceApiAnswer Succeeded(int status, JsonObject? answer)
    {
        // A missing or malformed token becomes null rather than an error.
        var token = DeviceToken.TryParse(Text(answer, "token"), out var parsed) ? parsed : null;
        // Sync data exists only when "serial" is an integer; a missing or non-integer noticeId
        // becomes 0.
        var sync = answer?["serial"] is JsonValue serial && serial.TryGetValue(out long value)
            ? new DeviceSyncData(value, Text(answer, "package"),
                answer["noticeId"] is JsonValue notice && notice.TryGetValue(out long noticeId) ? noticeId : 0)
            : null;
        return new DeviceApiAnswer
        {
            Status = DeviceCallStatus.Succeeded,
            HttpStatus = status,
            Challenge = Text(answer, "challenge"),
            Token = token,
            Sync = sync,
        };
    }

    /// <summary>The JSON object of the body; null when there is none or it is no object.</summary>
    private static async Task<JsonObject?> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A declared length of 0 or more than 2 MiB is skipped without reading. A missing length,
        // as with a chunked answer, passes here, which is why the size is checked again once the
        // body is read.
        if (response.Content.Headers.ContentLength is 0 or > MaxAnswerLength)
        {
            return null;
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // A body that parses to an array or a scalar gives null, the same as no body.
        return bytes.Length is > 0 and <= MaxAnswerLength ? JsonNode.Parse(bytes) as JsonObject : null;
    }

    /// <summary>
    /// Yields null for a missing member and for a non-string one, such as a number.
    /// </summary>
    private static string? Text(JsonObject? answer, string name) =>
        answer?[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>Retry-After as a delay, whether given as seconds or as a date.</summary>
    private TimeSpan? RetryAfter(RetryConditionHeaderValue? header) =>
        header?.Delta ?? (header?.Date is { } date ? date - _time.GetUtcNow() : null);
}
