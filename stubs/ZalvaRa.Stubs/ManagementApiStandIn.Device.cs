// Stand-in for the device routes of the management API (challenge, report, sync, unlink), as
// ZalvaRa.Core's DeviceApiClient calls them. It checks the proofs the way the server does, issues
// device tokens, and keeps the reports and the unlinked tokens it is sent.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ZalvaRa.Core.Device;
using ZalvaRa.Core.InstallKeys;

namespace ZalvaRa.Stubs;

public sealed partial class ManagementApiStandIn
{
    private readonly Dictionary<string, (InstallKey Key, string Edition)> _keys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _challenges = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _devices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (long Serial, string Package, long NoticeId)> _profiles = new(StringComparer.Ordinal);
    private long _notices;

    /// <summary>Every report that passed its proof: the locator, the result and the device hash.</summary>
    public List<(string Locator, string Result, string DeviceHash)> Reports { get; } = [];

    /// <summary>The device tokens unlinked so far.</summary>
    public List<string> UnlinkedTokens { get; } = [];

    /// <summary>
    /// Publishes the configuration <paramref name="serial"/> for the devices linked with the key of
    /// <paramref name="locator"/> under a new notice; a sync with an older serial is offered it.
    /// </summary>
    public void PublishProfile(string locator, long serial, string package)
    {
        lock (_state)
        {
            _profiles[locator] = (serial, package, ++_notices);
        }
    }

    private void MapDeviceRoutes()
    {
        Map(HttpMethod.Post, DeviceApiClient.ChallengePath, ChallengeAsync);
        Map(HttpMethod.Post, DeviceApiClient.ReportPath, ReportAsync);
        Map(HttpMethod.Post, DeviceApiClient.SyncPath, SyncAsync);
        Map(HttpMethod.Post, DeviceApiClient.UnlinkPath, UnlinkAsync);
    }

    private async Task<HttpResponseMessage> ChallengeAsync(HttpRequestMessage request, string rest)
    {
        var locator = (await ReadJsonAsync(request).ConfigureAwait(false))?["locator"]?.GetValue<string>();
        lock (_state)
        {
            if (locator is null || !_keys.ContainsKey(locator))
            {
                return Answer(HttpStatusCode.NotFound, new JsonObject { ["code"] = "unknown_locator" });
            }

            var challenge = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            _challenges[locator] = challenge;
            return Answer(HttpStatusCode.OK, new JsonObject { ["challenge"] = challenge });
        }
    }

    private async Task<HttpResponseMessage> ReportAsync(HttpRequestMessage request, string rest)
    {
        var body = await ReadJsonAsync(request).ConfigureAwait(false);
        string? Field(string name) => body?[name]?.GetValue<string>();
        var (locator, result, challenge, deviceHash, proof) =
            (Field("locator"), Field("result"), Field("challenge"), Field("deviceHash"), Field("proof"));
        lock (_state)
        {
            // A challenge answers one report only.
            if (locator is null || result is null || deviceHash is null || proof is null
                || !_keys.TryGetValue(locator, out var issued)
                || !_challenges.Remove(locator, out var expected) || expected != challenge)
            {
                return Answer(HttpStatusCode.BadRequest, new JsonObject { ["code"] = "challenge_invalid" });
            }

            var computed = InstallKeyProof.Compute(issued.Key, issued.Edition,
                InstallKeyProof.ReportMessage(locator, result, challenge, deviceHash));
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(proof)))
            {
                return Answer(HttpStatusCode.Forbidden, new JsonObject { ["code"] = "proof_invalid" });
            }

            Reports.Add((locator, result, deviceHash));
            if (result != InstallKeyProof.ResultOk)
            {
                return Answer(HttpStatusCode.OK, new JsonObject());
            }

            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_');
            _devices[token] = locator;
            return Answer(HttpStatusCode.OK, new JsonObject { ["token"] = token });
        }
    }

    private async Task<HttpResponseMessage> SyncAsync(HttpRequestMessage request, string rest)
    {
        var serial = (await ReadJsonAsync(request).ConfigureAwait(false))?["serial"]?.GetValue<long>() ?? 0;
        lock (_state)
        {
            if (DeviceOf(request) is not { } locator)
            {
                return Answer(HttpStatusCode.Unauthorized, new JsonObject { ["code"] = "token_unknown" });
            }

            if (!_profiles.TryGetValue(locator, out var profile))
            {
                return Answer(HttpStatusCode.OK, new JsonObject { ["serial"] = serial });
            }

            return Answer(HttpStatusCode.OK, new JsonObject
            {
                ["serial"] = profile.Serial,
                ["package"] = profile.Serial > serial ? profile.Package : null,
                ["noticeId"] = profile.NoticeId,
            });
        }
    }

    private Task<HttpResponseMessage> UnlinkAsync(HttpRequestMessage request, string rest)
    {
        lock (_state)
        {
            if (DeviceOf(request) is null)
            {
                return Task.FromResult(Answer(HttpStatusCode.Unauthorized, new JsonObject { ["code"] = "token_unknown" }));
            }

            var token = request.Headers.Authorization!.Parameter!;
            _devices.Remove(token);
            UnlinkedTokens.Add(token);
            return Task.FromResult(Answer(HttpStatusCode.NoContent));
        }
    }

    /// <summary>The locator of the device a bearer token was issued to; null for an unknown token.</summary>
    private string? DeviceOf(HttpRequestMessage request) =>
        request.Headers.Authorization is { Scheme: "Bearer", Parameter: { } token }
        && _devices.TryGetValue(token, out var locator) ? locator : null;
}
