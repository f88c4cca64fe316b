using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

using ZalvaRa.Packaging.Core;
using ZalvaRa.Packaging.Http;
using ZalvaRa.Presentation.Api;

namespace ZalvaRa.Packaging.Api;

/// <summary>
/// API source types.
/// </summary>
public sealed record PeerRecord(
    string Id,
    string Nom,
    string Prefixe,
    bool AllowAdmin,
    List<string> Sujets,
    List<string> Sources,
    string CertSha256,
    DateTimeOffset CreeLe,
    DateTimeOffset RenouveleLe,
    DateTimeOffset? RevoqueLe,
    DateTimeOffset? AncienneCleExpire);

/// <summary>
/// API source display name types.
/// </summary>
public sealed record TenantRecord(
    string Id,
    string Nom);

/// <summary>
/// API tunnel display name response types.
/// </summary>
public sealed record TenantTunnelName(
    string TunnelDisplayName);

/// <summary>
/// API directory user source types.
/// </summary>
public sealed record DirectoryUser(
    string Upn,
    string DisplayName,
    string SAMAccountName,
    string Department,
    bool Enabled,
    List<ExistingAccessSummary> ExistingAccesses);

/// <summary>
/// API directory search comparison types.
/// </summary>
public sealed record DirectorySearchResult(
    List<DirectoryUser> Users,
    bool Truncated);

/// <summary>
/// API directory OU source types.
/// </summary>
public sealed record DirectoryOuList(
    List<DirectoryOu> Ous);

/// <summary>
/// API status information types.
/// </summary>
public sealed record ApiStatusInfo(
    string Etat,
    string Version,
    bool Simulation);

/// <summary>
/// API health information types.
/// </summary>
public sealed record HealthInfo(
    string Etat,
    string Version,
    bool Simulation);

/// <summary>
/// API challenge information types.
/// </summary>
public sealed record ChallengeInfo(
    string Challenge,
    int ExpiresIn);

/// <summary>
/// API claim information types.
/// </summary>
public sealed record ClaimInfo(
    string Email,
    string Courriel,
    string Genre,
    string Tenant,
    DateTimeOffset ReclameLe);

/// <summary>
/// API confirmation information types.
/// </summary>
public sealed record ConfirmInfo(
    string Email,
    string Courriel,
    string Genre,
    string Tenant,
    DateTimeOffset ConfirmeLe,
    string Compte);

/// <summary>
/// API token information types.
/// </summary>
public sealed record TokenInfo(
    string AccessToken,
    string TokenType,
    int ExpiresIn,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    DateTimeOffset RefreshExpiresAt,
    string Email,
    string Courriel,
    string Genre);

/// <summary>
/// API profile list item types.
/// </summary>
public sealed record ProfileSummary(
    string Id,
    string Nom,
    string Version,
    DateTimeOffset UpdatedAt);

/// <summary>
/// API administrator profile types.
/// </summary>
public sealed record AdminProfile(
    string Id,
    string Nom,
    string Version,
    bool AllowKeepTunnelsOnUninstall,
    bool AllowOwnTunnels,
    bool EditPreinstalled,
    DateTimeOffset InstallKeyExpiresAt,
    bool InstallKeyNoExpiry,
    string Welcome,
    string InstallRights,
    bool AutoStart,
    bool DesktopShortcut,
    bool ConnectAtEnd,
    string Cle,
    DateTimeOffset UpdatedAt,
    DateTimeOffset CreatedAt,
    string CreatedBy);

/// <summary>
/// API destination types.
/// </summary>
public sealed record DestinationRecord(
    string Id,
    string Nom,
    string UdpForward,
    List<string> Sources,
    List<UdpDestinationOriginResponse> UdpForwards,
    int AutoEnrollmentLinks,
    int InstallKeys);

/// <summary>
/// API configurator code source types.
/// </summary>
public sealed record ConfiguratorCodeRecord(
    string Id,
    string Client,
    string Enrolement,
    string Status,
    string Activation,
    string SubjectSource,
    string SubjectId,
    string Device,
    string Profile,
    string Platform,
    string Ip,
    DateTimeOffset ExpiresAt,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    DateTimeOffset? RevokedAt);

/// <summary>
/// API configurator code issue types.
/// </summary>
public sealed record IssuedConfiguratorCode(
    string Id,
    string Code,
    string Activation,
    string Status,
    DateTimeOffset ExpiresAt,
    DateTimeOffset CreatedAt,
    string CreatedBy);

/// <summary>
/// API app enrollment source types.
/// </summary>
public sealed record AppEnrollmentRecord(
    string Id,
    string Client,
    string Serial,
    string Status,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    DateTimeOffset? PublishedAt,
    DateTimeOffset LinkExpiresAt,
    bool InstallKeyAvailable,
    string InstallKeyStatus,
    DateTimeOffset? InstallKeyUsedAt,
    DateTimeOffset? RevokedAt,
    DateTimeOffset? SuspendedAt,
    string? InstallBundleId);

/// <summary>
/// API app enrollment issue response types.
/// </summary>
public sealed record IssuedAppEnrollment(
    string Id,
    string Serial,
    string InstallKey,
    string Link,
    DateTimeOffset CreatedAt,
    DateTimeOffset LinkExpiresAt,
    string InstallBundleId);

/// <summary>
/// API client source types.
/// </summary>
public sealed record ApiClientRecord(
    string Id,
    string Nom,
    bool ApiAllowed,
    DateTimeOffset? First,
    DateTimeOffset? Last,
    List<DestinationResponse> Destinations,
    List<TenantRecord> Tenants);

/// <summary>
/// API client issue types.
/// </summary>
public sealed record IssuedApiClient(
    string Id,
    string Key,
    string Nom,
    bool ApiAllowed);

// Source-generated metadata for every record and request type sent or received; a type missing
// here fails at serialization time rather than compile time. Null properties are omitted when
// writing, and nesting beyond 16 levels is rejected.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    MaxDepth = 16)]
[JsonSerializable(typeof(PeerRecord))]
[JsonSerializable(typeof(List<PeerRecord>))]
[JsonSerializable(typeof(List<TenantRecord>))]
[JsonSerializable(typeof(TenantTunnelName))]
[JsonSerializable(typeof(DirectoryUser))]
[JsonSerializable(typeof(DirectorySearchResult))]
[JsonSerializable(typeof(DirectoryOuList))]
[JsonSerializable(typeof(ApiStatusInfo))]
[JsonSerializable(typeof(HealthInfo))]
[JsonSerializable(typeof(ChallengeInfo))]
[JsonSerializable(typeof(ClaimInfo))]
[JsonSerializable(typeof(ConfirmInfo))]
[JsonSerializable(typeof(TokenInfo))]
[JsonSerializable(typeof(List<ProfileSummary>))]
[JsonSerializable(typeof(AdminProfile))]
[JsonSerializable(typeof(List<AdminProfile>))]
[JsonSerializable(typeof(List<DestinationRecord>))]
[JsonSerializable(typeof(ConfiguratorCodeRecord))]
[JsonSerializable(typeof(List<ConfiguratorCodeRecord>))]
[JsonSerializable(typeof(IssuedConfiguratorCode))]
[JsonSerializable(typeof(AppEnrollmentRecord))]
[JsonSerializable(typeof(List<AppEnrollmentRecord>))]
[JsonSerializable(typeof(IssuedAppEnrollment))]
[JsonSerializable(typeof(ApiClientRecord))]
[JsonSerializable(typeof(List<ApiClientRecord>))]
[JsonSerializable(typeof(IssuedApiClient))]
[JsonSerializable(typeof(List<TenantAdminRecord>))]
[JsonSerializable(typeof(NewPeerRequest))]
[JsonSerializable(typeof(InstallKeyRequest))]
[JsonSerializable(typeof(WelcomeData))]
[JsonSerializable(typeof(ProfileRequest))]
[JsonSerializable(typeof(ConfiguratorCodeRequest))]
[JsonSerializable(typeof(AppEnrollmentRequest))]
[JsonSerializable(typeof(ApiClientRequest))]
internal sealed partial class ApiJsonContext : JsonSerializerContext;

/// <summary>
/// Session holding the API key and the current sign-in tokens.
/// </summary>
public sealed class ApiSession : IDisposable
{
    /// <summary>
    /// Creates a session for the supplied API key.
    /// </summary>
    public ApiSession(string apiKey)
    {
        // A blank key is rejected here so every later request carries a non-empty key.
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        ApiKey = apiKey;
    }

    internal string ApiKey { get; }

    /// <summary>
    /// Occurs when tokens are removed by sign-out or account deletion.
    /// </summary>
    public event EventHandler? Ended;

    /// <summary>
    /// Whether the session has current tokens.
    /// </summary>
    public bool IsSignedIn => Volatile.Read(ref _accessToken) is not null;

    internal string? AccessToken => Volatile.Read(ref _accessToken);
    internal string? RefreshToken => Volatile.Read(ref _refreshToken);
    internal int Generation => Volatile.Read(ref _generation);

    private string? _accessToken;
    private string? _refreshToken;
    private int _generation;
    private readonly SemaphoreSlim _renewal = new(1, 1);
    private readonly Lock _gate = new();

    /// <summary>
    /// Clears tokens without raising <see cref="Ended"/>.
    /// </summary>
    public void Dispose() => Clear(raise: false);

    /// <summary>
    /// The key is masked so logging the session never writes it out.
    /// </summary>
    public override string ToString() =>
        $"ApiSession {{ ApiKey = ****, SignedIn = {IsSignedIn} }}";

    /// <summary>
    /// Uses the current generation, so this store fails only if a Clear lands between reading it
    /// and taking the lock.
    /// </summary>
    internal void SetTokens(TokenInfo tokens) => TrySetTokens(tokens, Generation);

    /// <summary>
    /// Stores tokens only if no Clear has happened since the caller read the generation, so late
    /// responses cannot sign a cleared session back in.
    /// </summary>
    internal bool TrySetTokens(TokenInfo tokens, int generation)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        using var _ = _gate.EnterScope();
        if (generation != _generation)
            return false;
        // The refresh token is written before the access token, so a reader that sees the new
        // access token through IsSignedIn also finds its matching refresh token.
        Volatile.Write(ref _refreshToken, tokens.RefreshToken);
        Volatile.Write(ref _accessToken, tokens.AccessToken);
        return true;
    }

    /// <summary>
    /// Every clear bumps the generation even when already signed out, invalidating any renewal in
    /// flight.
    /// </summary>
    internal void Clear(bool raise = true)
    {
        bool signedIn;
        using (_gate.EnterScope())
        {
            _generation++;
            // The exchange tells whether tokens were actually present, so Ended is raised once per
            // sign-out, not on repeated clears.
            signedIn = Interlocked.Exchange(ref _accessToken, null) is not null;
            Volatile.Write(ref _refreshToken, null);
        }
        // The event is raised outside the lock so handlers that call back into the session cannot
        // deadlock on the gate.
        if (raise && signedIn)
            Ended?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Renews tokens after a request was refused with the access token passed in expired. Returns
    /// true when a usable access token is in place, false when the session was cleared or signed
    /// out meanwhile. Concurrent callers are serialized so only one renewal request is made at a
    /// time.
    /// </summary>
    internal async Task<bool> RefreshAsync(
        string expired,
        Func<string, CancellationToken, Task<TokenInfo>> renew,
        CancellationToken cancellationToken)
    {
        // The generation is captured before waiting, so a sign-out that happens while this caller
        // queues makes the renewal stop instead of restoring tokens.
        var generation = Generation;
        await _renewal.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (generation != Generation)
                return false;
            var current = AccessToken;
            // Another caller already renewed while this one waited; the newer token is used
            // without a second renewal call.
            if (current is not null && !string.Equals(current, expired, StringComparison.Ordinal))
                return true;
            var refresh = RefreshToken;
            // With no refresh token the session cannot renew, which is handled the same as a
            // failed renewal.
            var tokens = refresh is null
                ? null
                : await renew(refresh, cancellationToken).ConfigureAwait(false);
            if (tokens is null)
            {
                // Clearing only when the generation is unchanged keeps a failed renewal from
                // raising Ended a second time after a sign-out already did.
                if (generation == Generation)
                    Clear();
                return false;
            }
            // A sign-out racing with the renew call bumps the generation, so these tokens are
            // discarded and false is returned.
            return TrySetTokens(tokens, generation);
        }
        finally
        {
            // Released in finally so a throwing or cancelled renew call never leaves later callers
            // blocked.
            _renewal.Release();
        }
    }
}
