/*
 * Every call to the management API goes through one exchange, SendAsync. It builds a fresh request
 * for each try, attaches the bearer token, tenant header and idempotency key, and turns every
 * outcome except the caller's cancellation into an ApiAnswer status instead of an exception. The
 * call methods supply a route, an optional body factory and a reader. The reader parses the
 * response text and returns null for shapes it rejects, and SendAsync reports that as
 * InvalidAnswer. Tokens live in the ApiSession: SignInAsync stores them, a 401 carrying the
 * token-invalid code triggers one renewal through RenewAsync, and any other 401 on a signed-in
 * call clears the session. The static validators let forms check names and identifiers with the
 * same rules before anything is sent.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Packaging.Api;

/// <summary>
/// The management API, as the configurator calls it: every route under the routes base of the
/// enrolled configuration (<c>…/v1/vpn/</c>), over the client certificate's connection. Signed-in
/// routes carry the access token, renewed once when the server says it has expired, and the active
/// tenant in <see cref="TenantContext.HeaderName"/>. Every answer comes back as an
/// <see cref="ApiAnswer{T}"/>; only a cancellation throws.
/// </summary>
public sealed class ConfiguratorApiClient : IDisposable
{
    /// <summary>The header that lets the server recognise a repeated creation.</summary>
    public const string IdempotencyHeader = "Idempotency-Key";

    /// <summary>
    /// The JSON type metadata that the readers and bodies below hand to the serializer, so each
    /// request and answer type is read and written through its own JsonTypeInfo.
    /// </summary>
    private static readonly ApiJsonContext _json = ApiJsonContext.Default;

    /// <summary>
    /// Null before enrolment; SendAsync then answers SignedOut without building a request, and
    /// Dispose has nothing to release.
    /// </summary>
    private readonly HttpClient? _http;
    /// <summary>
    /// Each route is resolved with new Uri(base, route). For example, a base ending in /v1/vpn/
    /// with the route peers/{id}/publish gives /v1/vpn/peers/{id}/publish, so the base must keep
    /// its trailing slash.
    /// </summary>
    private readonly Uri? _routes;
    /// <summary>
    /// Read for the access token on every signed-in try, filled by SignInAsync through
    /// TrySetTokens, and cleared by SignOutAsync or by a refused token.
    /// </summary>
    private readonly ApiSession? _session;
    /// <summary>
    /// When absent, or when its HeaderValue is null, no tenant header is sent.
    /// </summary>
    private readonly TenantContext? _tenants;

    /// <param name="http">The connection made for the client certificate; null before any enrolment, when every call answers signed out.</param>
    /// <param name="routesBase">The base the routes are resolved under, ending with a slash.</param>
    /// <param name="session">The API key and tokens; null for the enrolment routes, which need none.</param>
    /// <param name="tenants">The tenant sent with each call, if any.</param>
    internal ConfiguratorApiClient(HttpClient? http, Uri? routesBase, ApiSession? session, TenantContext? tenants)
    {
        // No argument is checked here: a null connection or routes base is the signed-out state
        // that SendAsync detects on every call.
        _http = http;
        _routes = routesBase;
        _session = session;
        _tenants = tenants;
    }

    /// <summary>
    /// The client owns the connection it was handed and disposes it; callers must not keep using
    /// that HttpClient afterwards.
    /// </summary>
    public void Dispose() => _http?.Dispose();

    // ------------------------------------------------------------------ rules shared with the forms

    /// <summary>Whether a tunnel display name can be sent: the rule of <see cref="TunnelDisplayName"/>.</summary>
    public static bool IsTunnelDisplayName(string? value) => TunnelDisplayName.IsValid(value);

    /// <summary>A subject identifier: 1 to 128 ASCII letters, digits, '-', '.', '_' or '@'.</summary>
    public static bool IsSubjectId(string? value)
        => value is { Length: > 0 and <= 128 }
           && value.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' or '@');

    /// <summary>A profile name, which travels in a route: 1 to 64 ASCII letters, digits, '-', '.' or '_'.</summary>
    public static bool IsProfileName(string? value)
        => value is { Length: > 0 and <= 64 }
           && value.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    // ------------------------------------------------------------------ enrolment (no token)

    public Task<ApiAnswer<ChallengeInfo>> EnrollmentChallengeAsync(string locator, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "enrollment/challenge",
            Json(_json.ChallengeInfo, static info => info.Challenge is { Length: > 0 and <= 256 } challenge
                                                     && challenge.All(char.IsAsciiLetterOrDigit)),
            Body(new JsonObject { ["locator"] = locator }), false, cancellationToken);

    /// <summary>
    /// Posts the locator, challenge and proof without a token; the ClaimInfo answer is accepted
    /// exactly as deserialised, with no further check.
    /// </summary>
    public Task<ApiAnswer<ClaimInfo>> EnrollmentClaimAsync(string locator, string challenge, string proof,
        CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "enrollment/claim", Json(_json.ClaimInfo),
            Body(new JsonObject { ["locator"] = locator, ["challenge"] = challenge, ["proof"] = proof }), false,
            cancellationToken);

    /// <summary>The envelope holding the configuration, once the PIN sent by e-mail is accepted.</summary>
    public async Task<ApiAnswer<string>> EnrollmentConfirmAsync(string locator, string challenge, string proof, string pin,
        CancellationToken cancellationToken)
    {
        // The reader rejects an answer without an envelope, so a success here always carries a
        // non-empty Envelope.
        ApiAnswer<ConfirmInfo> answer = await SendAsync(HttpMethod.Post, "enrollment/confirm",
            Json(_json.ConfirmInfo, static info => !string.IsNullOrEmpty(info.Envelope)),
            Body(new JsonObject { ["locator"] = locator, ["challenge"] = challenge, ["proof"] = proof, ["pin"] = pin }),
            false, cancellationToken).ConfigureAwait(false);
        // On success, the status and HTTP code are copied and the value is narrowed to the
        // envelope text; any other answer is converted through Without<string>().
        return answer.IsSuccess
            ? new ApiAnswer<string> { Status = answer.Status, HttpStatus = answer.HttpStatus, Value = answer.Value!.Envelope }
            : answer.Without<string>();
    }

    // ------------------------------------------------------------------ tokens

    /// <summary>Exchanges the API key, the account and its proofs for tokens, and keeps them.</summary>
    internal async Task<ApiAnswer<TokenInfo>> SignInAsync(string account, string? password, string? totp,
        CancellationToken cancellationToken)
    {
        // Without a session there is no API key to exchange, so the call ends signed out before
        // any request is made.
        if (_session is null)
        {
            return new ApiAnswer<TokenInfo> { Status = ApiCallStatus.SignedOut };
        }

        // The generation is captured before the exchange so that TrySetTokens can tell whether the
        // session changed while the request was in flight.
        int generation = _session.Generation;
        // This call is sent with signedIn false, so no access token is required or attached, and a
        // 401 here is a plain refusal. IsTokens turns an answer without an access token into
        // InvalidAnswer. A null password or TOTP is written as a JSON null field.
        ApiAnswer<TokenInfo> answer = await SendAsync(HttpMethod.Post, "token", Json(_json.TokenInfo, IsTokens),
            Body(new JsonObject { ["cleApi"] = _session.ApiKey, ["compte"] = account, ["motDePasse"] = password, ["totp"] = totp }),
            false, cancellationToken).ConfigureAwait(false);
        // A sign-out while the call was out leaves the session signed out.
        return answer.IsSuccess && !_session.TrySetTokens(answer.Value!, generation)
            ? new ApiAnswer<TokenInfo> { Status = ApiCallStatus.SignedOut }
            : answer;
    }

    /// <summary>Gives the tokens back to the server, then forgets them whatever it answered.</summary>
    internal async Task SignOutAsync(CancellationToken cancellationToken)
    {
        // The try/finally still clears the local session when the revoke call throws because of a
        // cancellation.
        try
        {
            // With no session or no refresh token, nothing is sent and only the clear in the
            // finally block runs.
            if (_session?.RefreshToken is { } refresh)
            {
                // The answer is ignored: the reader accepts any body. A missing access token
                // (SignedOut without sending), a refusal or a network failure all fall through to
                // the clear, and a 401 here already clears the session inside SendAsync.
                await SendAsync(HttpMethod.Post, "token/revoke", static _ => true,
                    Body(new JsonObject { ["refreshToken"] = refresh }), true, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Clearing here covers every path above that returns without SendAsync clearing the
            // session itself.
            _session?.Clear();
        }
    }

    /// <summary>
    /// Sent with the access token; unlike the enrolment and token routes, this call and the ones
    /// below answer SignedOut when the session holds no access token.
    /// </summary>
    public Task<ApiAnswer<IReadOnlyList<TenantRecord>>> ListTenantsAsync(CancellationToken cancellationToken)
        => GetAsync("tenants", List(_json.ListTenantRecord), cancellationToken);

    // ------------------------------------------------------------------ the tenant

    public Task<ApiAnswer<ApiStatusInfo>> StatusAsync(CancellationToken cancellationToken)
        => GetAsync("status", Json(_json.ApiStatusInfo), cancellationToken);

    /// <summary>
    /// Reads the tenant's tunnel display name in the same TenantTunnelName shape that
    /// SetTunnelDisplayNameAsync sends and receives.
    /// </summary>
    public Task<ApiAnswer<TenantTunnelName>> GetTenantAsync(CancellationToken cancellationToken)
        => GetAsync("tenant", Json(_json.TenantTunnelName), cancellationToken);

    /// <summary>Sets the tenant's tunnel display name; null returns it to the default.</summary>
    public Task<ApiAnswer<TenantTunnelName>> SetTunnelDisplayNameAsync(string? name, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Put, "tenant/tunnel-name", Json(_json.TenantTunnelName),
            Body(new TenantTunnelName { TunnelDisplayName = name }, _json.TenantTunnelName), true, cancellationToken);

    // ------------------------------------------------------------------ peers

    public Task<ApiAnswer<IReadOnlyList<PeerRecord>>> ListPeersAsync(string? search, CancellationToken cancellationToken)
        => GetAsync(string.IsNullOrWhiteSpace(search) ? "peers" : "peers?q=" + Uri.EscapeDataString(search.Trim()),
            List(_json.ListPeerRecord), cancellationToken);

    /// <summary>
    /// The route is peers/{id}, with the id in D format as built by Peer; the PeerRecord answer is
    /// accepted as deserialised.
    /// </summary>
    public Task<ApiAnswer<PeerRecord>> GetPeerAsync(Guid id, CancellationToken cancellationToken)
        => GetAsync(Peer(id), Json(_json.PeerRecord), cancellationToken);

    /// <summary>Creates a peer; the same <paramref name="idempotencyKey"/> sent again creates nothing more.</summary>
    public Task<ApiAnswer<PeerRecord>> CreatePeerAsync(NewPeerRequest request, Guid idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "peers", Json(_json.PeerRecord), Body(request, _json.NewPeerRequest), true,
            cancellationToken, idempotencyKey);

    /// <summary>
    /// Peer actions share PeerActionAsync: the route becomes peers/{id}/publish, and the answer is
    /// read as a PeerRecord.
    /// </summary>
    public Task<ApiAnswer<PeerRecord>> PublishPeerAsync(Guid id, CancellationToken cancellationToken)
        => PeerActionAsync(HttpMethod.Post, id, "publish", null, cancellationToken);

    /// <summary>
    /// This is the only POST peer action with a body; the body factory serialises the request
    /// afresh for each try.
    /// </summary>
    public Task<ApiAnswer<PeerRecord>> NewInstallKeyAsync(Guid id, InstallKeyRequest request, CancellationToken cancellationToken)
        => PeerActionAsync(HttpMethod.Post, id, "install-key", Body(request, _json.InstallKeyRequest), cancellationToken);

    /// <summary>
    /// Route peers/{id}/link, a POST with no body.
    /// </summary>
    public Task<ApiAnswer<PeerRecord>> RelinkPeerAsync(Guid id, CancellationToken cancellationToken)
        => PeerActionAsync(HttpMethod.Post, id, "link", null, cancellationToken);

    /// <summary>
    /// A PUT to peers/{id}/welcome; ClearWelcomeAsync sends DELETE to the same route.
    /// </summary>
    public Task<ApiAnswer<PeerRecord>> UpdateWelcomeAsync(Guid id, WelcomeData welcome, CancellationToken cancellationToken)
        => PeerActionAsync(HttpMethod.Put, id, "welcome", Body(welcome, _json.WelcomeData), cancellationToken);

    public Task<ApiAnswer<PeerRecord>> ClearWelcomeAsync(Guid id, CancellationToken cancellationToken)
        => PeerActionAsync(HttpMethod.Delete, id, "welcome", null, cancellationToken);

    /// <summary>
    /// Suspend, resume and revoke are bodiless POSTs that differ only in the last route segment.
    /// </summary>
    public Task<ApiAnswer<PeerRecord>> SuspendPeerAsync(Guid id, CancellationToken cancellationToken)
        => PeerActionAsync(HttpMethod.Post, id, "suspend", null, cancellationToken);

    public Task<ApiAnswer<PeerRecord>> ResumePeerAsync(Guid id, CancellationToken cancellationToken)
        => PeerActionAsync(HttpMethod.Post, id, "resume", null, cancellationToken);

    public Task<ApiAnswer<PeerRecord>> RevokePeerAsync(Guid id, CancellationToken cancellationToken)
        => PeerActionAsync(HttpMethod.Post, id, "revoke", null, cancellationToken);

    /// <summary>Removes a revoked peer from the register.</summary>
    public Task<ApiAnswer<bool>> PurgePeerAsync(Guid id, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, Peer(id), static _ => true, null, true, cancellationToken);

    /// <summary>Revokes every peer of a directory account; the answer counts them.</summary>
    public Task<ApiAnswer<int>> RevokeAllForUserAsync(Guid objectGuid, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "peers/revoke-all", Count,
            Body(new JsonObject { ["objectGuid"] = objectGuid.ToString("D", CultureInfo.InvariantCulture) }), true,
            cancellationToken);

    /// <summary>Revokes every peer of a subject of another source; the answer counts them.</summary>
    public Task<ApiAnswer<int>> RevokeAllForSubjectAsync(string? subjectSource, string? subjectId,
        CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "peers/revoke-all", Count,
            Body(new JsonObject { ["subjectSource"] = subjectSource, ["subjectId"] = subjectId }), true, cancellationToken);

    // ------------------------------------------------------------------ profiles

    public Task<ApiAnswer<IReadOnlyList<ProfileSummary>>> ListProfilesAsync(CancellationToken cancellationToken)
        => GetAsync("profiles", List(_json.ListProfileSummary), cancellationToken);

    /// <summary>
    /// The admin list reads admin/profiles, the same route that CreateProfileAsync posts to;
    /// ListProfilesAsync reads the plain profiles route as summaries instead.
    /// </summary>
    public Task<ApiAnswer<IReadOnlyList<AdminProfile>>> AdminListProfilesAsync(CancellationToken cancellationToken)
        => GetAsync("admin/profiles", List(_json.ListAdminProfile), cancellationToken);

    public Task<ApiAnswer<IReadOnlyList<DestinationRecord>>> ListDestinationsAsync(CancellationToken cancellationToken)
        => GetAsync("destinations", List(_json.ListDestinationRecord), cancellationToken);

    public Task<ApiAnswer<AdminProfile>> CreateProfileAsync(ProfileRequest request, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "admin/profiles", Json(_json.AdminProfile), Body(request, _json.ProfileRequest), true,
            cancellationToken);

    /// <summary>
    /// The name is escaped because it forms a route segment; names that pass IsProfileName use only
    /// letters, digits, '-', '.' and '_', which escaping leaves unchanged.
    /// </summary>
    public Task<ApiAnswer<AdminProfile>> UpdateProfileAsync(string name, ProfileRequest request, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Put, "admin/profiles/" + Uri.EscapeDataString(name), Json(_json.AdminProfile),
            Body(request, _json.ProfileRequest), true, cancellationToken);

    /// <summary>
    /// The always-true reader ignores the body, so any 2xx, including an empty 204, answers
    /// Succeeded with true.
    /// </summary>
    public Task<ApiAnswer<bool>> DeleteProfileAsync(string name, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, "admin/profiles/" + Uri.EscapeDataString(name), static _ => true, null, true,
            cancellationToken);

    // ------------------------------------------------------------------ the directory

    public Task<ApiAnswer<DirectorySearchResult>> SearchDirectoryAsync(string query, int max, CancellationToken cancellationToken)
        => GetAsync($"directory/users?q={Uri.EscapeDataString(query)}&max={max.ToString(CultureInfo.InvariantCulture)}",
            Json(_json.DirectorySearchResult, IsSearchResult), cancellationToken);

    /// <summary>The same search, with the query in the body rather than in the address.</summary>
    public Task<ApiAnswer<DirectorySearchResult>> SearchDirectoryInBodyAsync(string query, int max,
        CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "directory/search", Json(_json.DirectorySearchResult, IsSearchResult),
            Body(new JsonObject { ["q"] = query, ["max"] = max }), true, cancellationToken);

    /// <summary>The units under <paramref name="parent"/>, or the top-level units when it is null.</summary>
    public Task<ApiAnswer<DirectoryOuList>> ListDirectoryUnitsAsync(Guid? parent, CancellationToken cancellationToken)
        => GetAsync(parent is { } unit ? "directory/units?parent=" + unit.ToString("D", CultureInfo.InvariantCulture) : "directory/units",
            Json(_json.DirectoryOuList, static list => list.Ous is not null && list.Ous.All(static ou => ou is not null)),
            cancellationToken);

    /// <summary>
    /// Both the unit id and max go into the address with invariant formatting; for example, max 50
    /// gives .../users?max=50. The answer is checked like a search result.
    /// </summary>
    public Task<ApiAnswer<DirectorySearchResult>> ListDirectoryUnitUsersAsync(Guid unit, int max,
        CancellationToken cancellationToken)
        => GetAsync($"directory/units/{unit.ToString("D", CultureInfo.InvariantCulture)}/users?max={max.ToString(CultureInfo.InvariantCulture)}",
            Json(_json.DirectorySearchResult, IsSearchResult), cancellationToken);

    public Task<ApiAnswer<DirectoryUser>> GetDirectoryUserAsync(Guid objectGuid, CancellationToken cancellationToken)
        => GetAsync("directory/users/" + objectGuid.ToString("D", CultureInfo.InvariantCulture), Json(_json.DirectoryUser),
            cancellationToken);

    // ------------------------------------------------------------------ codes

    public Task<ApiAnswer<IReadOnlyList<ConfiguratorCodeRecord>>> ListConfiguratorCodesAsync(CancellationToken cancellationToken)
        => GetAsync("configurator-codes", List(_json.ListConfiguratorCodeRecord), cancellationToken);

    /// <summary>
    /// An issued code is accepted only with both a non-empty code and its activation data;
    /// otherwise the answer is InvalidAnswer.
    /// </summary>
    public Task<ApiAnswer<IssuedConfiguratorCode>> IssueConfiguratorCodeAsync(ConfiguratorCodeRequest request,
        CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "configurator-codes",
            Json(_json.IssuedConfiguratorCode, static issued => !string.IsNullOrEmpty(issued.Code) && issued.Activation is not null),
            Body(request, _json.ConfiguratorCodeRequest), true, cancellationToken);

    /// <summary>
    /// A bodyless POST to configurator-codes/{id}/revoke; the answer is read as a
    /// ConfiguratorCodeRecord.
    /// </summary>
    public Task<ApiAnswer<ConfiguratorCodeRecord>> RevokeConfiguratorCodeAsync(Guid id, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, $"configurator-codes/{id.ToString("D", CultureInfo.InvariantCulture)}/revoke",
            Json(_json.ConfiguratorCodeRecord), null, true, cancellationToken);

    public Task<ApiAnswer<IReadOnlyList<AppEnrollmentRecord>>> ListAppEnrollmentsAsync(CancellationToken cancellationToken)
        => GetAsync("app-enrollments", List(_json.ListAppEnrollmentRecord), cancellationToken);

    /// <summary>
    /// Unlike a configurator code, an issued app enrolment is accepted with just a non-empty code.
    /// </summary>
    public Task<ApiAnswer<IssuedAppEnrollment>> IssueAppEnrollmentAsync(AppEnrollmentRequest request,
        CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "app-enrollments",
            Json(_json.IssuedAppEnrollment, static issued => !string.IsNullOrEmpty(issued.Code)),
            Body(request, _json.AppEnrollmentRequest), true, cancellationToken);

    public Task<ApiAnswer<AppEnrollmentRecord>> RevokeAppEnrollmentAsync(Guid id, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, $"app-enrollments/{id.ToString("D", CultureInfo.InvariantCulture)}/revoke",
            Json(_json.AppEnrollmentRecord), null, true, cancellationToken);

    // ------------------------------------------------------------------ API keys and administrators

    public Task<ApiAnswer<IReadOnlyList<ApiClientRecord>>> ListApiClientsAsync(CancellationToken cancellationToken)
        => GetAsync("api-clients", List(_json.ListApiClientRecord), cancellationToken);

    /// <summary>
    /// IsIssuedKey requires both a non-empty key and its client record before the answer counts as
    /// a success.
    /// </summary>
    public Task<ApiAnswer<IssuedApiClient>> CreateApiClientAsync(ApiClientRequest request, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "api-clients", Json(_json.IssuedApiClient, IsIssuedKey),
            Body(request, _json.ApiClientRequest), true, cancellationToken);

    /// <summary>A new secret for the key; the old one keeps working for <paramref name="graceHours"/>.</summary>
    public Task<ApiAnswer<IssuedApiClient>> RotateApiClientAsync(Guid id, int graceHours, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, $"api-clients/{id.ToString("D", CultureInfo.InvariantCulture)}/rotate",
            Json(_json.IssuedApiClient, IsIssuedKey), Body(new JsonObject { ["graceHours"] = graceHours }), true,
            cancellationToken);

    public Task<ApiAnswer<ApiClientRecord>> RevokeApiClientAsync(Guid id, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, $"api-clients/{id.ToString("D", CultureInfo.InvariantCulture)}/revoke",
            Json(_json.ApiClientRecord), null, true, cancellationToken);

    /// <summary>The administered accounts; an answer with an incomplete entry is not believed.</summary>
    public Task<ApiAnswer<IReadOnlyList<TenantAdminRecord>>> ListTenantAdminsAsync(CancellationToken cancellationToken)
        => GetAsync<IReadOnlyList<TenantAdminRecord>>("tenant-admins",
            text => JsonSerializer.Deserialize(text, _json.ListTenantAdminRecord) is { } admins
                    && admins.All(static admin => admin is not null && admin.IsComplete()) ? admins : null,
            cancellationToken);

    /// <summary>Sets the tenants an account administers.</summary>
    public Task<ApiAnswer<bool>> SetTenantAdminAsync(string account, IReadOnlyList<string> tenants,
        CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Put, "tenant-admins", static _ => true,
            Body(new JsonObject { ["compte"] = account, ["tenants"] = new JsonArray([.. tenants.Select(static tenant => JsonValue.Create(tenant))]) }),
            true, cancellationToken);

    // ------------------------------------------------------------------ the exchange

    private Task<ApiAnswer<PeerRecord>> PeerActionAsync(HttpMethod method, Guid id, string action, Func<HttpContent>? body,
        CancellationToken cancellationToken)
        => SendAsync(method, Peer(id) + "/" + action, Json(_json.PeerRecord), body, true, cancellationToken);

    /// <summary>
    /// Every GET is bodiless and signed in; routes with a query string build it themselves and
    /// escape any caller text.
    /// </summary>
    private Task<ApiAnswer<T>> GetAsync<T>(string route, Func<string, T?> read, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, route, read, null, true, cancellationToken);

    /// <summary>
    /// One call: built afresh for each try, since an expired token is renewed once and the call
    /// repeated. A network failure or a timeout is an answer; a cancellation is not.
    /// </summary>
    private async Task<ApiAnswer<T>> SendAsync<T>(HttpMethod method, string route, Func<string, T?> read,
        Func<HttpContent>? body, bool signedIn, CancellationToken cancellationToken, Guid? idempotencyKey = null)
    {
        // When not enrolled, every call, signed in or not, answers SignedOut without building a
        // request.
        if (_http is null || _routes is null)
        {
            return new ApiAnswer<T> { Status = ApiCallStatus.SignedOut };
        }

        // The loop runs a second time only through the continue after a successful renewal; every
        // other path returns, so there are at most two tries.
        for (int attempt = 0; ; attempt++)
        {
            // Read from the session on each try, so the second try uses whatever access token the
            // session holds after RefreshAsync.
            string? token = null;
            // A signed-in route with no session or no access token ends as SignedOut before any
            // request is built.
            if (signedIn && (token = _session?.AccessToken) is null)
            {
                return new ApiAnswer<T> { Status = ApiCallStatus.SignedOut };
            }

            using HttpRequestMessage request = new(method, new Uri(_routes, route)) { Content = body?.Invoke() };
            // Routes sent with signedIn false leave token null and so carry no Authorization
            // header.
            if (token is not null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            // The tenant header is added whenever a tenant is set, including on the enrolment and
            // token routes.
            if (_tenants?.HeaderValue is { } tenant)
            {
                request.Headers.Add(TenantContext.HeaderName, tenant);
            }

            // The key is added on every try, so a creation repeated after a token renewal carries
            // the same key.
            if (idempotencyKey is { } key)
            {
                request.Headers.Add(IdempotencyHeader, key.ToString("D", CultureInfo.InvariantCulture));
            }

            // Declared outside the try so the response can be disposed before the answer is built
            // from these copies.
            int status;
            string text;
            RetryConditionHeaderValue? retryAfter;
            try
            {
                using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                status = (int)response.StatusCode;
                // Kept for the non-2xx answer. A Retry-After given as a date has no Delta, so
                // RetryAfter ends up null.
                retryAfter = response.Headers.RetryAfter;
                // The body is read for every status because error answers carry their code and
                // remaining attempts in it.
                text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // A connection-level failure becomes an answer with status Network rather than an
                // exception.
                return new ApiAnswer<T> { Status = ApiCallStatus.Network };
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The client's own timeout, not the caller's cancellation.
                return new ApiAnswer<T> { Status = ApiCallStatus.Network };
            }

            // Any 2xx goes to the reader, including an empty 204, which succeeds for readers that
            // ignore the text.
            if (status is >= 200 and < 300)
            {
                T? value;
                try
                {
                    // Readers return null for shapes they reject; the caught exceptions cover
                    // malformed JSON and values of the wrong kind.
                    value = read(text);
                }
                catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
                {
                    value = default;
                }

                // A null from the reader becomes InvalidAnswer with the HTTP status kept; any
                // other value becomes Succeeded.
                return value is null
                    ? new ApiAnswer<T> { Status = ApiCallStatus.InvalidAnswer, HttpStatus = status }
                    : new ApiAnswer<T> { Status = ApiCallStatus.Succeeded, HttpStatus = status, Value = value };
            }

            (string? code, int? attemptsLeft) = ErrorOf(text);
            // Only a 401 on a call that sent a token affects the session; a 401 on an unsigned
            // route, such as sign-in or refresh, falls through as an ordinary refusal.
            if (status == 401 && token is not null)
            {
                // An expired token is renewed once and the call repeated; any other refusal of the
                // token ends the session.
                if (attempt == 0 && code == ApiErrorCodes.TokenInvalid
                    && await _session!.RefreshAsync(token, RenewAsync, cancellationToken).ConfigureAwait(false))
                {
                    // attempt becomes 1, so a second 401 on the repeated call cannot renew again
                    // and clears the session instead.
                    continue;
                }

                // Reached after a refused renewal, after a 401 on the second try, or after a 401
                // whose code is not the token-invalid one.
                _session!.Clear();
                return new ApiAnswer<T> { Status = ApiCallStatus.SignedOut, HttpStatus = status, Code = code };
            }

            // Any other non-2xx status: 429 becomes RateLimited with Retry-After as a delay, and
            // everything else becomes Refused. For example, a body with essaisRestants 2 gives
            // PinAttemptsLeft 2.
            return new ApiAnswer<T>
            {
                Status = status == 429 ? ApiCallStatus.RateLimited : ApiCallStatus.Refused,
                HttpStatus = status,
                Code = code,
                RetryAfter = retryAfter?.Delta,
                PinAttemptsLeft = attemptsLeft,
            };
        }
    }

    /// <summary>New tokens for a refresh token, or null when the server will not give them.</summary>
    private async Task<TokenInfo> RenewAsync(string refreshToken, CancellationToken cancellationToken)
    {
        // Posted without a token because it runs while the access token is being refused; its own
        // 401 is therefore a plain refusal and cannot start another renewal.
        ApiAnswer<TokenInfo> answer = await SendAsync(HttpMethod.Post, "token/refresh", Json(_json.TokenInfo, IsTokens),
            Body(new JsonObject { ["refreshToken"] = refreshToken }), false, cancellationToken).ConfigureAwait(false);
        // A refusal, network failure or invalid answer all yield null, which signals the failed
        // renewal to RefreshAsync.
        return answer.IsSuccess ? answer.Value! : null!;
    }

    /// <summary>The error body: <c>{"erreur": code, "essaisRestants": n}</c>; a code of another shape is dropped.</summary>
    private static (string? Code, int? AttemptsLeft) ErrorOf(string text)
    {
        // Any body is tried, including an empty one or HTML; text that cannot be parsed yields
        // neither a code nor a count.
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            // An array or scalar body has no fields to read.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            // Only a string that ApiErrorCodes.IsCode accepts is kept; for example, a numeric
            // erreur or an unlisted text gives a null code.
            string? code = root.TryGetProperty("erreur", out JsonElement found) && found.ValueKind == JsonValueKind.String
                           && ApiErrorCodes.IsCode(found.GetString())
                ? found.GetString()
                : null;
            // The count must be a non-negative 32-bit integer: 3 gives 3, while -1, 2.5 or a
            // string give null.
            int? left = root.TryGetProperty("essaisRestants", out JsonElement count) && count.ValueKind == JsonValueKind.Number
                        && count.TryGetInt32(out int number)
                        && number >= 0
                ? number
                : null;
            return (code, left);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// The shared route prefix for peers; D format writes the Guid as hyphenated hex groups without
    /// braces, so it needs no escaping.
    /// </summary>
    private static string Peer(Guid id) => "peers/" + id.ToString("D", CultureInfo.InvariantCulture);

    /// <summary>
    /// Tokens are accepted when the access token is non-empty; the refresh token is not required by
    /// this check.
    /// </summary>
    private static bool IsTokens(TokenInfo tokens) => !string.IsNullOrEmpty(tokens.AccessToken);

    /// <summary>
    /// A search answer is accepted only when its user list is present and holds no null entry.
    /// </summary>
    private static bool IsSearchResult(DirectorySearchResult result)
        => result.Users is not null && result.Users.All(static user => user is not null);

    private static bool IsIssuedKey(IssuedApiClient issued) => !string.IsNullOrEmpty(issued.Key) && issued.Client is not null;

    /// <summary>
    /// Reads the integer count property of a revoke-all answer; JsonException is thrown when the
    /// text parses to JSON null or has no count, and GetValue throws when the value is not an
    /// integer.
    /// </summary>
    private static int Count(string text)
        => JsonNode.Parse(text)?["count"]?.GetValue<int>() ?? throw new JsonException("The answer has no count.");

    /// <summary>
    /// Builds a reader that deserialises the text and returns the result only when the optional
    /// check passes; a JSON null literal or a failed check gives null.
    /// </summary>
    private static Func<string, T?> Json<T>(JsonTypeInfo<T> type, Func<T, bool>? valid = null)
        where T : class
        => text => JsonSerializer.Deserialize(text, type) is { } value && (valid is null || valid(value)) ? value : null;

    /// <summary>
    /// List readers also refuse a list containing any null element: [{…}, null] gives null, while
    /// [] is accepted as an empty list.
    /// </summary>
    private static Func<string, IReadOnlyList<T>?> List<T>(JsonTypeInfo<List<T>> type)
        where T : class
        => text => JsonSerializer.Deserialize(text, type) is { } list && list.All(static item => item is not null) ? list : null;

    /// <summary>
    /// Returns a factory rather than content, because a request's content is disposed with the
    /// request and a repeated call needs a fresh body.
    /// </summary>
    private static Func<HttpContent> Body<T>(T value, JsonTypeInfo<T> type) => () => JsonContent.Create(value, type);

    private static Func<HttpContent> Body(JsonObject value)
    {
        // Serialised once, up front; each try wraps the same string in a new StringContent.
        string json = value.ToJsonString();
        return () => new StringContent(json, Encoding.UTF8, "application/json");
    }
}
