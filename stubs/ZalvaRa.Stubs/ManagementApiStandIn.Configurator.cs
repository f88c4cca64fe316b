// Stand-in for the configurator routes of the management API (the vendor's server, which this
// project cannot have), as 010's ConfiguratorApiClient calls them below v1/vpn/: enrolment with a
// configurator code, tokens, tenants, accesses (peers), profiles, the directory, codes, API keys,
// tenant administrators and the tunnel name. It keeps its records in memory and does the server's
// work with them: it issues codes the way the product does, checks the enrolment proofs against the
// client certificate, seals the configuration with Core's EnrollmentEnvelope, and answers every
// call from what it holds. Errors are {"erreur": code}, the client's error body.
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;
using Torrotia.Licences.Contrats;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Stubs;

public sealed partial class ManagementApiStandIn
{
    /// <summary>The configurator routes and their records.</summary>
    public ConfiguratorApi Configurator { get; private set; } = null!;

    partial void MapConfiguratorRoutes() => Configurator = new ConfiguratorApi(this);
}

/// <summary>
/// The configurator part of the management API. A connection is made with <see cref="Connect"/>,
/// which stands for the TLS session carrying the client certificate.
/// </summary>
public sealed class ConfiguratorApi
{
    public const string Routes = "v1/vpn/";

    private static readonly HttpRequestOptionsKey<string> _certificate = new("ZalvaRa.Stubs.ClientCertificate");
    private static readonly string[] _readerRights = ["lire", "lire_tenant"];
    private static readonly string[] _operatorRights = [.. _readerRights, "creer", "revoquer", "chercher_annuaire", "parcourir_annuaire"];
    private static readonly string[] _tenantAdminRights = [.. _operatorRights, "gerer_profils", "modifier_nom_tunnel", "profil_admin", "codes"];
    private static readonly string[] _adminRights = [.. _tenantAdminRights, "global"];

    private readonly ManagementApiStandIn _server;
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Tenant> _tenants = new(StringComparer.Ordinal);
    private readonly List<Code> _codes = [];
    private readonly List<Code> _appCodes = [];
    private readonly List<Key> _keys = [];
    private readonly Dictionary<string, Account> _access = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Account> _refresh = new(StringComparer.Ordinal);
    private readonly List<Peer> _peers = [];
    private readonly List<Profile> _profiles = [new() { Name = "Admin", First = 1, Last = 99, IsSystem = true }];
    private readonly List<Destination> _destinations = [];
    private readonly List<Person> _directory = [];
    private readonly List<(Guid Id, string Name, Guid? Parent)> _units = [];

    internal ConfiguratorApi(ManagementApiStandIn server)
    {
        _server = server;
        MapEnrollment();
        MapTokens();
        MapPeers();
        MapProfiles();
        MapDirectory();
        MapCodes();
        MapAdministration();
    }

    /// <summary>The edition configurator codes are issued under; the Packager's <c>EnrollmentCode.Edition</c>.</summary>
    public string Edition { get; set; } = EnrollmentCode.Edition("ZalvaRa");

    /// <summary>The routes base the configuration names: this machine.</summary>
    public Uri RoutesBase => new(_server.BaseAddress, Routes);

    /// <summary>The e-mails sent: the PIN of each claim, to the code's address.</summary>
    public List<(string Email, string Pin)> Mailbox { get; } = [];

    /// <summary>A connection carrying <paramref name="certificate"/> as its TLS client certificate.</summary>
    public HttpMessageHandler Connect(X509Certificate2 certificate)
        => new ClientCertificate(_server, EnrollmentProof.CertificateFingerprint(certificate.RawData));

    public void AddTenant(string id, string name)
    {
        lock (_gate)
        {
            _tenants[id] = new Tenant { Id = id, Name = name };
        }
    }

    /// <summary>An account; a <paramref name="totp"/> one must give the code of <see cref="TotpCode"/> to sign in.</summary>
    public void AddAccount(string name, string role, string? password = null, bool totp = false, params string[] tenants)
    {
        lock (_gate)
        {
            _accounts[name] = new Account
            {
                Name = name, Role = role, Password = password, Tenants = [.. tenants],
                TotpSecret = totp ? RandomNumberGenerator.GetBytes(20) : null,
            };
        }
    }

    public void SetRole(string account, string role)
    {
        lock (_gate)
        {
            _accounts[account].Role = role;
        }
    }

    /// <summary>The authenticator's current six-digit code for <paramref name="account"/> (RFC 6238).</summary>
    public string TotpCode(string account)
    {
        lock (_gate)
        {
            return Totp(_accounts[account].TotpSecret!, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>Ends every session, as an administrator revoking them on the server.</summary>
    public void EndSessions()
    {
        lock (_gate)
        {
            _access.Clear();
            _refresh.Clear();
        }
    }

    public void AddProfile(string tenant, string name, int first, int last)
    {
        lock (_gate)
        {
            _profiles.Add(new Profile { Tenant = tenant, Name = name, First = first, Last = last });
        }
    }

    public void AddDestination(string id, string label, string host, string protocol, int port)
    {
        lock (_gate)
        {
            _destinations.Add(new Destination(id, label, host, protocol, port));
        }
    }

    public void AddDirectoryUser(Guid objectGuid, string upn, string displayName, string login, Guid? unit = null, bool enabled = true)
    {
        lock (_gate)
        {
            _directory.Add(new Person(objectGuid, upn, displayName, login, unit, enabled));
        }
    }

    public void AddDirectoryUnit(Guid id, string name, Guid? parent = null)
    {
        lock (_gate)
        {
            _units.Add((id, name, parent));
        }
    }

    /// <summary>
    /// Issues a configurator code for <paramref name="account"/>, valid <paramref name="hours"/> hours, as the codes route
    /// does; returns its text.
    /// </summary>
    public string IssueCode(string account, string email, string tenant, string role, string createdBy = "stand-in", int hours = 24)
    {
        lock (_gate)
        {
            return Issue(_codes, account, email, tenant, role, "ZalvaRa", hours, createdBy).Text;
        }
    }

    // ------------------------------------------------------------------ enrolment

    private void MapEnrollment()
    {
        On(HttpMethod.Post, "enrollment/challenge", call =>
        {
            if (Enrolling(call, out Code? code) is { } refusal)
            {
                return refusal;
            }

            code!.Challenge = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            return Ok(new JsonObject { ["challenge"] = code.Challenge, ["expiresIn"] = 300 });
        });
        On(HttpMethod.Post, "enrollment/claim", call =>
        {
            if (Enrolling(call, out Code? code) is { } refusal)
            {
                return refusal;
            }

            // Three claims in ten minutes, then a pause: each claim sends an e-mail.
            code!.Claims.RemoveAll(claim => claim < DateTimeOffset.UtcNow.AddMinutes(-10));
            if (code.Claims.Count >= 3)
            {
                return Refuse(HttpStatusCode.TooManyRequests, "trop_de_tentatives", retryAfter: TimeSpan.FromSeconds(60));
            }

            if (Proven(call, code, EnrollmentProof.ClaimMessage) is { } unproven)
            {
                return unproven;
            }

            code.Claims.Add(DateTimeOffset.UtcNow);
            code.Fingerprint = call.Fingerprint;
            code.Pin = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            code.PinAttemptsLeft = 3;
            code.PinSends++;
            code.State = "reclame";
            code.ClaimedAt = DateTimeOffset.UtcNow;
            Mailbox.Add((code.Email, code.Pin));
            return Ok(new JsonObject { ["courriel"] = Masked(code.Email), ["expiresIn"] = 600 });
        });
        On(HttpMethod.Post, "enrollment/confirm", call =>
        {
            if (Enrolling(call, out Code? code) is { } refusal)
            {
                return refusal;
            }

            if (Proven(call, code!, EnrollmentProof.ConfirmMessage) is { } unproven)
            {
                return unproven;
            }

            if (code!.Pin is null || code.Fingerprint != call.Fingerprint)
            {
                return Refuse(HttpStatusCode.BadRequest, "nip_requis");
            }

            if (code.PinAttemptsLeft == 0)
            {
                return Refuse(HttpStatusCode.TooManyRequests, "trop_de_tentatives");
            }

            if (call.Text("pin") != code.Pin)
            {
                code.PinAttemptsLeft--;
                return Refuse(HttpStatusCode.BadRequest, "nip_invalide", code.PinAttemptsLeft);
            }

            code.State = "utilise";
            code.ConfirmedAt = DateTimeOffset.UtcNow;
            var contentKey = InstallKeyDerivation.DeriveContentKey(code.Parsed, code.Edition);
            try
            {
                return Ok(new JsonObject
                {
                    ["envelope"] = EnrollmentEnvelope.Seal(Configuration(code).ToJsonString(), contentKey,
                        RandomNumberGenerator.GetBytes(12)),
                });
            }
            finally
            {
                CryptographicOperations.ZeroMemory(contentKey);
            }
        });
    }

    /// <summary>The code a locator names, if it can still enrol; otherwise the refusal.</summary>
    private HttpResponseMessage? Enrolling(Call call, out Code? code)
    {
        string? locator = call.Text("locator");
        code = _codes.Find(candidate => candidate.Locator == locator);
        return code is null || code.State == "revoque" ? Refuse(HttpStatusCode.NotFound, "code_invalide")
            : code.State == "utilise" ? Refuse(HttpStatusCode.Conflict, "code_deja_utilise")
            : code.ExpiresAt < DateTimeOffset.UtcNow ? Refuse(HttpStatusCode.Gone, "code_expire")
            : null;
    }

    /// <summary>
    /// Checks the single-use challenge and the proof, recomputed from the code and the connection's
    /// certificate; null when both hold.
    /// </summary>
    private static HttpResponseMessage? Proven(Call call, Code code, Func<string, string, string, string> message)
    {
        string? challenge = code.Challenge;
        code.Challenge = null;
        if (challenge is null || call.Text("challenge") != challenge)
        {
            return Refuse(HttpStatusCode.BadRequest, "defi_invalide");
        }

        if (call.Fingerprint is not { } fingerprint)
        {
            return Refuse(HttpStatusCode.Forbidden, "certificat_refuse");
        }

        string expected = EnrollmentProof.Compute(code.Parsed, code.Edition, message(code.Locator, challenge, fingerprint));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(call.Text("proof") ?? string.Empty))
            ? null
            : Refuse(HttpStatusCode.Forbidden, "code_invalide");
    }

    /// <summary>
    /// The configuration a confirmed code delivers, with a new API key bound to the certificate: a
    /// global administrator gets a version 2 document and signs in with the account's password;
    /// anyone else a version 1 document for the code's tenant, holding its password.
    /// </summary>
    private JsonObject Configuration(Code code)
    {
        if (!_accounts.TryGetValue(code.Account, out Account? account))
        {
            _accounts[code.Account] = account = new Account { Name = code.Account, Role = code.Role, Tenants = [code.Tenant] };
        }

        bool global = code.Role == "VpnAdmin";
        string secret = NewKey(code.Account, code.Fingerprint, global);
        var possibilities = new JsonObject { ["sujets"] = new JsonArray("ad"), ["role"] = code.Role, ["selecteur_tenant"] = true };
        foreach (string right in RightsOf(code.Role).Where(right => right is not ("codes" or "global")))
        {
            possibilities[right] = true;
        }

        var api = new JsonObject { ["url"] = RoutesBase.AbsoluteUri };
        var authentication = new JsonObject
        {
            ["cle_api"] = secret, ["compte"] = code.Account, ["certificat_client_sha256"] = code.Fingerprint,
        };
        if (global)
        {
            api["portee"] = "global";
        }
        else
        {
            api["tenant"] = code.Tenant;
            authentication["mot_de_passe"] = account.Password ??= Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        }

        return new JsonObject
        {
            ["version"] = global ? 2 : 1, ["application"] = code.Application, ["api"] = api,
            ["authentification"] = authentication, ["possibilites"] = possibilities,
        };
    }

    // ------------------------------------------------------------------ tokens and tenants

    private void MapTokens()
    {
        On(HttpMethod.Post, "token", call =>
        {
            string? secret = call.Text("cleApi");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            Key? key = _keys.Find(candidate => candidate.RevokedAt is null
                && (candidate.Secret == secret || (candidate.Previous == secret && candidate.PreviousExpiresAt > now)));
            if (key is null)
            {
                return Refuse(HttpStatusCode.Unauthorized, "cle_api_invalide");
            }

            if (key.Fingerprint is { } bound && bound != call.Fingerprint)
            {
                return Refuse(HttpStatusCode.Forbidden, "certificat_refuse");
            }

            if (key.Account != call.Text("compte") || !_accounts.TryGetValue(key.Account!, out Account? account)
                || (account.Password is { } password && call.Text("motDePasse") != password))
            {
                return Refuse(HttpStatusCode.Unauthorized, "identifiants_invalides");
            }

            // An account with an authenticator needs its current code as well.
            if (account.TotpSecret is { } totp)
            {
                if (call.Text("totp") is not { } typed)
                {
                    return Refuse(HttpStatusCode.Unauthorized, "amf_requise");
                }

                if (typed != Totp(totp, now))
                {
                    return Refuse(HttpStatusCode.Unauthorized, "identifiants_invalides");
                }
            }

            return Tokens(account);
        });
        On(HttpMethod.Post, "token/refresh", call =>
            call.Text("refreshToken") is { } refresh && _refresh.Remove(refresh, out Account? account)
                ? Tokens(account)
                : Refuse(HttpStatusCode.Unauthorized, "jeton_renouvellement_invalide"));
        Signed(HttpMethod.Post, "token/revoke", (call, _) =>
        {
            _access.Remove(call.Bearer!);
            _refresh.Remove(call.Text("refreshToken") ?? string.Empty);
            return Ok(null);
        });
        Signed(HttpMethod.Get, "tenants", (_, account) => Ok(new JsonArray(
            [.. TenantsOf(account).Select(id => new JsonObject { ["id"] = id, ["nom"] = _tenants[id].Name })])));
        Signed(HttpMethod.Get, "status", (_, _) => Ok(new JsonObject { ["etat"] = "ok", ["version"] = "1.0", ["simulation"] = false }));
        Tenanted(HttpMethod.Get, "tenant", "lire_tenant", (_, _, tenant) => Ok(TunnelName(tenant)));
        Tenanted(HttpMethod.Put, "tenant/tunnel-name", "modifier_nom_tunnel", (call, _, tenant) =>
        {
            string? name = call.Text("tunnelDisplayName");
            if (name is not null && !TunnelDisplayName.IsValid(name))
            {
                return Refuse(HttpStatusCode.BadRequest, "nom_tunnel_invalide");
            }

            tenant.TunnelName = name is null ? null : TunnelDisplayName.Normalize(name);
            return Ok(TunnelName(tenant));
        });
    }

    private HttpResponseMessage Tokens(Account account)
    {
        string access = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        string refresh = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _access[access] = account;
        _refresh[refresh] = account;
        return Ok(new JsonObject
        {
            ["accessToken"] = access, ["tokenType"] = "Bearer", ["expiresIn"] = 900, ["refreshToken"] = refresh,
            ["refreshExpiresAt"] = DateTimeOffset.UtcNow.AddDays(1),
        });
    }

    private IEnumerable<string> TenantsOf(Account account)
        => account.Role == "VpnAdmin" ? _tenants.Keys : account.Tenants.Where(_tenants.ContainsKey);

    private static JsonObject TunnelName(Tenant tenant)
        => new() { ["tunnelDisplayName"] = tenant.TunnelName ?? tenant.Name, ["isDefault"] = tenant.TunnelName is null };

    // ------------------------------------------------------------------ peers

    private void MapPeers()
    {
        Tenanted(HttpMethod.Get, "peers", "lire", (call, _, tenant) =>
        {
            string? query = call.Query("q");
            return Ok(new JsonArray([.. _peers.Where(peer => peer.Tenant == tenant.Id && (query is null
                || new[] { peer.Upn, peer.Device, peer.SubjectId, peer.ObjectGuid }
                    .Any(field => field?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)))
                .Select(peer => PeerJson(peer))]));
        });
        Tenanted(HttpMethod.Post, "peers/revoke-all", "revoquer", (call, _, tenant) =>
        {
            string? objectGuid = call.Text("objectGuid");
            var (source, subject) = (call.Text("subjectSource"), call.Text("subjectId"));
            int count = 0;
            foreach (Peer peer in _peers.Where(peer => peer.Tenant == tenant.Id && peer.Status != "revoked"
                         && (objectGuid is not null ? peer.ObjectGuid == objectGuid : peer.SubjectSource == source && peer.SubjectId == subject)))
            {
                (peer.Status, peer.RevokedAt, count) = ("revoked", DateTimeOffset.UtcNow, count + 1);
            }

            return Ok(new JsonObject { ["count"] = count });
        });
        Tenanted(HttpMethod.Post, "peers", "creer", CreatePeer);
        Tenanted(HttpMethod.Get, "peers/*", "lire", (call, _, tenant) => WithPeer(call, tenant, peer => Ok(PeerJson(peer))));
        Tenanted(HttpMethod.Delete, "peers/*", "revoquer", (call, account, tenant) => WithPeer(call, tenant, peer =>
        {
            if (call.Rest.EndsWith("/welcome", StringComparison.Ordinal))
            {
                return RequireRight(account, "creer") ?? Changed(peer, () => peer.Welcome = null);
            }

            if (peer.Status != "revoked")
            {
                return Refuse(HttpStatusCode.Conflict, "pair_non_revoque");
            }

            _peers.Remove(peer);
            return Ok(null);
        }));
        Tenanted(HttpMethod.Put, "peers/*", "creer", (call, _, tenant) => WithPeer(call, tenant, peer =>
            Changed(peer, () => peer.Welcome = call.Body?.DeepClone() as JsonObject)));
        Tenanted(HttpMethod.Post, "peers/*", "lire", (call, account, tenant) => WithPeer(call, tenant, peer =>
            call.Rest[(call.Rest.IndexOf('/') + 1)..] switch
            {
                "suspend" or "revoke" when RequireRight(account, "revoquer") is { } refused => refused,
                "suspend" => peer.Status != "active" ? Refuse(HttpStatusCode.Conflict, "pair_revoque")
                    : Changed(peer, () => (peer.Status, peer.SuspendedAt) = ("suspended", DateTimeOffset.UtcNow)),
                "revoke" => peer.Status == "revoked" ? Refuse(HttpStatusCode.Conflict, "pair_revoque")
                    : Changed(peer, () => (peer.Status, peer.RevokedAt) = ("revoked", DateTimeOffset.UtcNow)),
                _ when RequireRight(account, "creer") is { } refused => refused,
                "resume" => peer.Status != "suspended" ? Refuse(HttpStatusCode.Conflict, "requete_invalide")
                    : Changed(peer, () => (peer.Status, peer.SuspendedAt) = ("active", null)),
                _ when peer.Status != "active" => Refuse(HttpStatusCode.Conflict, peer.Status == "revoked" ? "pair_revoque" : "pair_suspendu"),
                "publish" when peer.Platform == "windows" => Changed(peer, () => (peer.Serial, peer.PublishedAt) = (peer.Serial + 1, DateTimeOffset.UtcNow)),
                "install-key" when peer.Platform == "windows" => NewInstallKey(peer, call.Body, call.Text("installKeyExpiresAt")),
                "link" when peer.Platform == "other" => Ok(PeerJson(peer, link: NewLink(peer))),
                "publish" or "install-key" => Refuse(HttpStatusCode.Conflict, "plateforme_windows"),
                "link" => Refuse(HttpStatusCode.Conflict, "plateforme_autre"),
                _ => Refuse(HttpStatusCode.NotFound, "requete_invalide"),
            }));
    }

    private HttpResponseMessage CreatePeer(Call call, Account account, Tenant tenant)
    {
        string? key = call.Request.Headers.TryGetValues("Idempotency-Key", out var keys) ? keys.FirstOrDefault() : null;
        string body = call.Body?.ToJsonString() ?? string.Empty;
        if (key is not null && _peers.Find(peer => peer.IdempotencyKey == key) is { } earlier)
        {
            // The same creation sent again gets the same answer; other values under that key are refused.
            return earlier.Request == body ? Ok(PeerJson(earlier, earlier.IssuedKey, earlier.IssuedLink))
                : Refuse(HttpStatusCode.Conflict, "idempotence_conflit");
        }

        string? upn = call.Text("upn"), device = call.Text("device"), platform = call.Text("platform");
        string source = call.Text("subjectSource") ?? "ad";
        Profile? profile = _profiles.Find(candidate => candidate.Name == call.Text("profile")
            && (candidate.Tenant is null || candidate.Tenant == tenant.Id));
        HttpResponseMessage? refusal = upn is null || !upn.Contains('@') ? Refuse(HttpStatusCode.BadRequest, "upn_invalide")
            : device is not { Length: > 0 and <= 64 } ? Refuse(HttpStatusCode.BadRequest, "appareil_invalide")
            : platform is not ("windows" or "other") ? Refuse(HttpStatusCode.BadRequest, "plateforme_invalide")
            : source == "ad" && !Guid.TryParse(call.Text("objectGuid"), out _) ? Refuse(HttpStatusCode.BadRequest, "objectguid_invalide")
            : profile is null ? Refuse(HttpStatusCode.BadRequest, "profil_inconnu")
            : profile.Name == "Admin" && !RightsOf(account.Role).Contains("profil_admin") ? Refuse(HttpStatusCode.Forbidden, "profil_refuse")
            : _peers.Exists(peer => peer.Tenant == tenant.Id && peer.Status != "revoked" && peer.Upn == upn && peer.Device == device)
                ? Refuse(HttpStatusCode.Conflict, "appareil_existant")
            : null;
        if (refusal is not null)
        {
            return refusal;
        }

        int address = Enumerable.Range(profile!.First, profile.Last - profile.First + 1)
            .FirstOrDefault(candidate => !_peers.Exists(peer => peer.Profile == profile.Name && peer.Tenant == tenant.Id && peer.Address == candidate));
        if (address == 0)
        {
            return Refuse(HttpStatusCode.Conflict, "plage_epuisee");
        }

        var rights = call.Body?["installRights"] as JsonObject;
        var peer = new Peer
        {
            Tenant = tenant.Id, SubjectSource = source, SubjectId = call.Text("subjectId"), ObjectGuid = call.Text("objectGuid"),
            Upn = upn!, Device = device!, Profile = profile.Name, Platform = platform!, Address = address, CreatedBy = account.Name,
            Welcome = call.Body?["welcome"]?.DeepClone() as JsonObject, IdempotencyKey = key, Request = body,
            KeepTunnels = profile.Name == "Admin" || rights?["allowKeepTunnelsOnUninstall"]?.GetValue<bool>() == true,
            OwnTunnels = rights?["allowOwnTunnels"]?.GetValue<bool>() == true,
        };
        _peers.Add(peer);
        if (platform == "windows")
        {
            peer.IssuedKey = IssueInstallKey(peer, call.Text("installKeyExpiresAt"));
        }
        else
        {
            peer.IssuedLink = NewLink(peer);
        }

        return Answer(HttpStatusCode.Created, PeerJson(peer, peer.IssuedKey, peer.IssuedLink));
    }

    private HttpResponseMessage NewInstallKey(Peer peer, JsonObject? body, string? expiresAt)
    {
        if (body?["installRights"] is JsonObject rights)
        {
            peer.KeepTunnels = peer.Profile == "Admin" || rights["allowKeepTunnelsOnUninstall"]?.GetValue<bool>() == true;
            peer.OwnTunnels = rights["allowOwnTunnels"]?.GetValue<bool>() == true;
        }

        return Ok(PeerJson(peer, IssueInstallKey(peer, expiresAt)));
    }

    /// <summary>A new install key, the way the product issues them; only its expiry is kept.</summary>
    private static string IssueInstallKey(Peer peer, string? expiresAt)
    {
        peer.InstallKeyExpiresAt = expiresAt is null ? null : DateTimeOffset.Parse(expiresAt, System.Globalization.CultureInfo.InvariantCulture);
        peer.InstallKeyAvailable = true;
        return InstallKey.Generate().ToCanonicalString();
    }

    private string NewLink(Peer peer)
    {
        peer.LinkExpiresAt = DateTimeOffset.UtcNow.AddDays(7);
        return new Uri(_server.BaseAddress, "l/" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))).AbsoluteUri;
    }

    private HttpResponseMessage WithPeer(Call call, Tenant tenant, Func<Peer, HttpResponseMessage> action)
    {
        string id = call.Rest.Split('/')[0];
        return _peers.Find(peer => peer.Id.ToString() == id && peer.Tenant == tenant.Id) is { } found
            ? action(found)
            : Refuse(HttpStatusCode.NotFound, "pair_introuvable");
    }

    private static HttpResponseMessage Changed(Peer peer, Action change)
    {
        change();
        return Ok(PeerJson(peer));
    }

    private static JsonObject PeerJson(Peer peer, string? installKey = null, string? link = null) => new()
    {
        ["id"] = peer.Id, ["subjectSource"] = peer.SubjectSource, ["subjectId"] = peer.SubjectId, ["objectGuid"] = peer.ObjectGuid,
        ["upn"] = peer.Upn, ["device"] = peer.Device, ["profile"] = peer.Profile, ["platform"] = peer.Platform,
        ["ip"] = $"10.66.{peer.Address / 256}.{peer.Address % 256}", ["status"] = peer.Status, ["createdAt"] = peer.CreatedAt,
        ["createdBy"] = peer.CreatedBy, ["revokedAt"] = peer.RevokedAt, ["serial"] = peer.Serial, ["publishedAt"] = peer.PublishedAt,
        ["linkExpiresAt"] = peer.LinkExpiresAt, ["installKeyAvailable"] = peer.InstallKeyAvailable,
        ["installKeyExpiresAt"] = peer.InstallKeyExpiresAt, ["suspendedAt"] = peer.SuspendedAt, ["welcome"] = peer.Welcome?.DeepClone(),
        ["installRights"] = peer.Platform == "windows"
            ? new JsonObject { ["allowKeepTunnelsOnUninstall"] = peer.KeepTunnels, ["allowOwnTunnels"] = peer.OwnTunnels, ["editPreinstalled"] = false }
            : null,
        ["installKey"] = installKey, ["link"] = link,
    };

    // ------------------------------------------------------------------ profiles

    private void MapProfiles()
    {
        Tenanted(HttpMethod.Get, "profiles", "lire", (_, _, tenant) => Ok(new JsonArray(
            [.. ProfilesOf(tenant).Select(profile => new JsonObject { ["nom"] = profile.Name, ["premiere"] = profile.First, ["derniere"] = profile.Last })])));
        Tenanted(HttpMethod.Get, "admin/profiles", "gerer_profils", (_, _, tenant) => Ok(new JsonArray([.. ProfilesOf(tenant).Select(ProfileJson)])));
        Tenanted(HttpMethod.Get, "destinations", "gerer_profils", (_, _, _) => Ok(new JsonArray([.. _destinations.Select(DestinationJson)])));
        Tenanted(HttpMethod.Post, "admin/profiles", "gerer_profils", (call, _, tenant) =>
        {
            string? name = call.Text("name");
            return name is not { Length: > 0 and <= 64 } ? Refuse(HttpStatusCode.BadRequest, "profil_invalide")
                : ProfilesOf(tenant).Any(profile => profile.Name == name) ? Refuse(HttpStatusCode.Conflict, "profil_existant")
                : Saved(call, tenant, new Profile { Tenant = tenant.Id, Name = name });
        });
        Tenanted(HttpMethod.Put, "admin/profiles/*", "gerer_profils", (call, _, tenant) =>
            ProfilesOf(tenant).FirstOrDefault(profile => profile.Name == Uri.UnescapeDataString(call.Rest)) is not { } profile
                ? Refuse(HttpStatusCode.NotFound, "profil_introuvable")
                : profile.IsSystem ? Refuse(HttpStatusCode.Conflict, "profil_protege")
                : Saved(call, tenant, profile));
        Tenanted(HttpMethod.Delete, "admin/profiles/*", "gerer_profils", (call, _, tenant) =>
            ProfilesOf(tenant).FirstOrDefault(profile => profile.Name == Uri.UnescapeDataString(call.Rest)) is not { } profile
                ? Refuse(HttpStatusCode.NotFound, "profil_introuvable")
                : profile.IsSystem ? Refuse(HttpStatusCode.Conflict, "profil_protege")
                : _peers.Exists(peer => peer.Tenant == tenant.Id && peer.Profile == profile.Name && peer.Status != "revoked")
                    ? Refuse(HttpStatusCode.Conflict, "profil_utilise")
                    : Removed(profile));
    }

    /// <summary>Writes the range, API right and destinations of a request into a profile, new or kept.</summary>
    private HttpResponseMessage Saved(Call call, Tenant tenant, Profile profile)
    {
        int first = call.Number("first") ?? 0, last = call.Number("last") ?? 0;
        string[] destinations = [.. (call.Body?["destinations"] as JsonArray ?? []).Select(item => item?.GetValue<string>() ?? string.Empty)];
        if (first < 1 || last < first || last > 16777214)
        {
            return Refuse(HttpStatusCode.BadRequest, "profil_invalide");
        }

        if (ProfilesOf(tenant).Any(other => other != profile && first <= other.Last && other.First <= last))
        {
            return Refuse(HttpStatusCode.Conflict, "plage_chevauche");
        }

        if (destinations.Any(id => !_destinations.Exists(known => known.Id == id)))
        {
            return Refuse(HttpStatusCode.BadRequest, "destination_refusee");
        }

        (profile.First, profile.Last, profile.ApiAllowed, profile.Destinations) = (first, last, call.Flag("apiAllowed") == true, destinations);
        if (!_profiles.Contains(profile))
        {
            _profiles.Add(profile);
        }

        return Ok(ProfileJson(profile));
    }

    private HttpResponseMessage Removed(Profile profile)
    {
        _profiles.Remove(profile);
        return Ok(null);
    }

    private IEnumerable<Profile> ProfilesOf(Tenant tenant) => _profiles.Where(profile => profile.Tenant is null || profile.Tenant == tenant.Id);

    private static JsonObject ProfileJson(Profile profile) => new()
    {
        ["tenant"] = profile.Tenant, ["name"] = profile.Name, ["first"] = profile.First, ["last"] = profile.Last,
        ["apiAllowed"] = profile.ApiAllowed, ["systeme"] = profile.IsSystem,
        ["destinations"] = new JsonArray([.. profile.Destinations.Select(id => JsonValue.Create(id))]),
    };

    private static JsonObject DestinationJson(Destination destination) => new()
    {
        ["id"] = destination.Id, ["label"] = destination.Label, ["host"] = destination.Host, ["proto"] = destination.Protocol,
        ["port"] = destination.Port,
    };

    // ------------------------------------------------------------------ the directory

    private void MapDirectory()
    {
        Tenanted(HttpMethod.Get, "directory/users", "chercher_annuaire", (call, _, _) => Found(call.Query("q"), call.Query("max"), _directory));
        Tenanted(HttpMethod.Post, "directory/search", "chercher_annuaire", (call, _, _) =>
            Found(call.Text("q"), call.Number("max")?.ToString(), _directory));
        Tenanted(HttpMethod.Get, "directory/users/*", "chercher_annuaire", (call, _, _) =>
            _directory.Find(person => person.ObjectGuid.ToString() == call.Rest) is { } person
                ? Ok(PersonJson(person))
                : Refuse(HttpStatusCode.NotFound, "usager_introuvable"));
        Tenanted(HttpMethod.Get, "directory/units", "parcourir_annuaire", (call, _, _) =>
        {
            Guid? parent = Guid.TryParse(call.Query("parent"), out Guid id) ? id : null;
            return parent is not null && !_units.Exists(unit => unit.Id == parent)
                ? Refuse(HttpStatusCode.NotFound, "ou_introuvable")
                : Ok(new JsonObject
                {
                    ["ous"] = new JsonArray([.. _units.Where(unit => unit.Parent == parent).Select(unit => new JsonObject
                    {
                        ["objectGuid"] = unit.Id, ["name"] = unit.Name, ["hasChildren"] = _units.Exists(child => child.Parent == unit.Id),
                    })]),
                });
        });
        Tenanted(HttpMethod.Get, "directory/units/*", "parcourir_annuaire", (call, _, _) =>
        {
            string unit = call.Rest.Split('/')[0];
            return !_units.Exists(candidate => candidate.Id.ToString() == unit)
                ? Refuse(HttpStatusCode.NotFound, "ou_introuvable")
                : Found(null, call.Query("max"), _directory.Where(person => person.Unit?.ToString() == unit));
        });
    }

    private HttpResponseMessage Found(string? query, string? max, IEnumerable<Person> people)
    {
        var found = people.Where(person => query is null || new[] { person.Upn, person.DisplayName, person.Login }
            .Any(field => field.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
        int limit = int.TryParse(max, out int value) ? value : 25;
        return Ok(new JsonObject
        {
            ["users"] = new JsonArray([.. found.Take(limit).Select(PersonJson)]), ["truncated"] = found.Count > limit,
        });
    }

    private JsonObject PersonJson(Person person) => new()
    {
        ["objectGuid"] = person.ObjectGuid, ["upn"] = person.Upn, ["displayName"] = person.DisplayName,
        ["sAMAccountName"] = person.Login, ["enabled"] = person.Enabled,
        ["existingAccesses"] = _peers.Count(peer => peer.ObjectGuid == person.ObjectGuid.ToString() && peer.Status != "revoked"),
    };

    // ------------------------------------------------------------------ codes

    private void MapCodes()
    {
        Tenanted(HttpMethod.Get, "configurator-codes", "codes", (_, _, tenant) =>
            Ok(new JsonArray([.. _codes.Where(code => code.Tenant == tenant.Id).Select(CodeJson)])));
        Tenanted(HttpMethod.Post, "configurator-codes", "codes", (call, account, _) =>
        {
            string? tenant = call.Text("tenant"), role = call.Text("role"), email = call.Text("email");
            if (tenant is null || !TenantsOf(account).Contains(tenant))
            {
                return Refuse(HttpStatusCode.Forbidden, "tenant_refuse");
            }

            if (role is not ("VpnOperator" or "VpnReader") && !(account.Role == "VpnAdmin" && role is "VpnTenantAdmin" or "VpnAdmin"))
            {
                return Refuse(HttpStatusCode.BadRequest, "role_invalide");
            }

            if (email is null || !email.Contains('@') || call.Text("compte") is not { } holder)
            {
                return Refuse(HttpStatusCode.BadRequest, "courriel_invalide");
            }

            Code code = Issue(_codes, holder, email, tenant, role, call.Text("application") ?? "ZalvaRa",
                call.Number("expiresHours") ?? 24, account.Name);
            return Ok(new JsonObject { ["code"] = code.Text, ["activation"] = CodeJson(code) });
        });
        Tenanted(HttpMethod.Post, "configurator-codes/*", "codes", (call, _, tenant) =>
            Revoked(_codes.Find(code => code.Tenant == tenant.Id && call.Rest == code.Id + "/revoke"), CodeJson));
        Tenanted(HttpMethod.Get, "app-enrollments", "global", (_, _, _) => Ok(new JsonArray([.. _appCodes.Select(AppCodeJson)])));
        Tenanted(HttpMethod.Post, "app-enrollments", "global", (call, account, tenant) =>
        {
            Code code = Issue(_appCodes, call.Text("compte") ?? string.Empty, string.Empty, tenant.Id, "VpnReader",
                call.Text("application") ?? "ZalvaRa", call.Number("expiresHours") ?? 24, account.Name);
            return Ok(new JsonObject { ["code"] = code.Text, ["enrolement"] = AppCodeJson(code) });
        });
        Tenanted(HttpMethod.Post, "app-enrollments/*", "global", (call, _, _) =>
            Revoked(_appCodes.Find(code => call.Rest == code.Id + "/revoke"), AppCodeJson));
    }

    /// <summary>A code made the way the product makes them: a product key under the enrolment product.</summary>
    private Code Issue(List<Code> list, string account, string email, string tenant, string role, string application, int hours,
        string createdBy)
    {
        string text = ProductKey.Format(ProductKey.Generate(EnrollmentCodeProduct.Number));
        EnrollmentCode.TryParse(text, out EnrollmentCode? parsed);
        var code = new Code
        {
            Text = text, Parsed = parsed!, Edition = Edition, Locator = InstallKeyDerivation.DeriveLocator(parsed!, Edition),
            Account = account, Email = email, Tenant = tenant, Role = role, Application = application, CreatedBy = createdBy,
            ExpiresAt = DateTimeOffset.UtcNow.AddHours(hours),
        };
        list.Insert(0, code);
        return code;
    }

    private static HttpResponseMessage Revoked(Code? code, Func<Code, JsonObject> json)
    {
        if (code is null)
        {
            return Refuse(HttpStatusCode.NotFound, "activation_introuvable");
        }

        if (code.State == "utilise")
        {
            return Refuse(HttpStatusCode.Conflict, "code_deja_utilise");
        }

        (code.State, code.RevokedAt) = ("revoque", DateTimeOffset.UtcNow);
        return Ok(json(code));
    }

    private static JsonObject CodeJson(Code code) => new()
    {
        ["id"] = code.Id, ["application"] = code.Application, ["compte"] = code.Account, ["courriel"] = Masked(code.Email),
        ["genre"] = "configurateur", ["tenant"] = code.Tenant, ["creeLe"] = code.CreatedAt, ["creePar"] = code.CreatedBy,
        ["expireLe"] = code.ExpiresAt, ["etat"] = StateOf(code), ["reclameLe"] = code.ClaimedAt, ["confirmeLe"] = code.ConfirmedAt,
        ["consommeLe"] = code.ConfirmedAt, ["revoqueLe"] = code.RevokedAt, ["nipEnvois"] = code.PinSends,
    };

    private static JsonObject AppCodeJson(Code code) => new()
    {
        ["id"] = code.Id, ["application"] = code.Application, ["compte"] = code.Account, ["creeLe"] = code.CreatedAt,
        ["creePar"] = code.CreatedBy, ["expireLe"] = code.ExpiresAt, ["etat"] = StateOf(code), ["revoqueLe"] = code.RevokedAt,
    };

    /// <summary>The state a code is listed in: one neither used nor revoked is expired past its expiry.</summary>
    private static string StateOf(Code code)
        => code.State is not ("utilise" or "revoque") && code.ExpiresAt < DateTimeOffset.UtcNow ? "expire" : code.State;

    // ------------------------------------------------------------------ API keys and tenant administrators

    private void MapAdministration()
    {
        Tenanted(HttpMethod.Get, "api-clients", "global", (_, _, _) => Ok(new JsonArray([.. _keys.Select(KeyJson)])));
        Tenanted(HttpMethod.Post, "api-clients", "global", (call, _, _) =>
        {
            string? name = call.Text("nom");
            if (name is not { Length: > 0 } || _keys.Exists(key => key.Name == name && key.RevokedAt is null))
            {
                return Refuse(HttpStatusCode.Conflict, "client_existant");
            }

            string secret = NewKey(null, call.Text("certSha256"), call.Flag("allowAdmin") == true, name);
            return Ok(new JsonObject { ["cle"] = secret, ["client"] = KeyJson(_keys[^1]) });
        });
        Tenanted(HttpMethod.Post, "api-clients/*", "global", (call, _, _) =>
        {
            if (_keys.Find(key => call.Rest.StartsWith(key.Id + "/", StringComparison.Ordinal)) is not { } key)
            {
                return Refuse(HttpStatusCode.NotFound, "client_introuvable");
            }

            if (key.RevokedAt is not null)
            {
                return Refuse(HttpStatusCode.Conflict, "client_revoque");
            }

            if (call.Rest.EndsWith("/revoke", StringComparison.Ordinal))
            {
                key.RevokedAt = DateTimeOffset.UtcNow;
                return Ok(KeyJson(key));
            }

            // The old secret keeps working through the grace period, then only the new one does.
            (key.Previous, key.PreviousExpiresAt) = (key.Secret, DateTimeOffset.UtcNow.AddHours(call.Number("graceHours") ?? 0));
            (key.Secret, key.RenewedAt) = (Secret(), DateTimeOffset.UtcNow);
            return Ok(new JsonObject { ["cle"] = key.Secret, ["client"] = KeyJson(key) });
        });
        Tenanted(HttpMethod.Get, "tenant-admins", "global", (_, _, _) => Ok(new JsonArray(
            [.. _accounts.Values.Where(account => account.Role == "VpnTenantAdmin").Select(account => new JsonObject
            {
                ["compte"] = account.Name, ["tenants"] = new JsonArray([.. account.Tenants.Select(id => JsonValue.Create(id))]),
            })])));
        Tenanted(HttpMethod.Put, "tenant-admins", "global", (call, _, _) =>
        {
            string[] tenants = [.. (call.Body?["tenants"] as JsonArray ?? []).Select(item => item?.GetValue<string>() ?? string.Empty)];
            if (call.Text("compte") is not { Length: > 0 } name)
            {
                return Refuse(HttpStatusCode.BadRequest, "compte_invalide");
            }

            if (!tenants.All(_tenants.ContainsKey))
            {
                return Refuse(HttpStatusCode.BadRequest, "tenant_inconnu");
            }

            _accounts[name] = _accounts.TryGetValue(name, out Account? account) ? account : new Account { Name = name, Role = "VpnTenantAdmin" };
            _accounts[name].Tenants = [.. tenants];
            return Ok(null);
        });
    }

    private string NewKey(string? account, string? fingerprint, bool allowAdmin, string? name = null)
    {
        var key = new Key { Secret = Secret(), Account = account, Fingerprint = fingerprint, AllowAdmin = allowAdmin, Name = name ?? account ?? string.Empty };
        _keys.Add(key);
        return key.Secret;
    }

    private static string Secret() => "vpnk_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    private static JsonObject KeyJson(Key key) => new()
    {
        ["id"] = key.Id, ["nom"] = key.Name, ["prefixe"] = key.Secret[..9], ["allowAdmin"] = key.AllowAdmin,
        ["sujets"] = new JsonArray("ad"), ["certSha256"] = key.Fingerprint, ["creeLe"] = key.CreatedAt,
        ["renouveleLe"] = key.RenewedAt, ["revoqueLe"] = key.RevokedAt, ["ancienneCleExpire"] = key.PreviousExpiresAt,
    };

    // ------------------------------------------------------------------ the exchange

    private static string[] RightsOf(string role) => role switch
    {
        "VpnReader" => _readerRights,
        "VpnOperator" => _operatorRights,
        "VpnTenantAdmin" => _tenantAdminRights,
        "VpnAdmin" => _adminRights,
        _ => [],
    };

    private static HttpResponseMessage? RequireRight(Account account, string right)
        => RightsOf(account.Role).Contains(right) ? null : Refuse(HttpStatusCode.Forbidden, "acces_refuse");

    private void On(HttpMethod method, string route, Func<Call, HttpResponseMessage> handler)
        => _server.Map(method, Routes + route, async (request, rest) =>
        {
            JsonObject? body = await ManagementApiStandIn.ReadJsonAsync(request).ConfigureAwait(false);
            lock (_gate)
            {
                return handler(new Call(request, rest, body));
            }
        });

    /// <summary>A route for a signed-in caller: a refused token asks the client to renew it.</summary>
    private void Signed(HttpMethod method, string route, Func<Call, Account, HttpResponseMessage> handler)
        => On(method, route, call => call.Bearer is { } token && _access.TryGetValue(token, out Account? account)
            ? handler(call, account)
            : Refuse(HttpStatusCode.Unauthorized, "jeton_invalide"));

    /// <summary>A route of the tenant in the X-Tenant header, for a caller whose role has <paramref name="right"/>.</summary>
    private void Tenanted(HttpMethod method, string route, string right, Func<Call, Account, Tenant, HttpResponseMessage> handler)
        => Signed(method, route, (call, account) =>
            call.Request.Headers.TryGetValues("X-Tenant", out var values) is false || values.FirstOrDefault() is not { } id
                ? Refuse(HttpStatusCode.Forbidden, "tenant_requis")
            : !TenantsOf(account).Contains(id) ? Refuse(HttpStatusCode.Forbidden, "tenant_refuse")
            : RequireRight(account, right) ?? handler(call, account, _tenants[id]));

    private static HttpResponseMessage Ok(JsonNode? body)
        => ManagementApiStandIn.Answer(body is null ? HttpStatusCode.NoContent : HttpStatusCode.OK, body);

    private static HttpResponseMessage Answer(HttpStatusCode status, JsonNode body) => ManagementApiStandIn.Answer(status, body);

    private static HttpResponseMessage Refuse(HttpStatusCode status, string code, int? attemptsLeft = null, TimeSpan? retryAfter = null)
    {
        var body = new JsonObject { ["erreur"] = code };
        if (attemptsLeft is { } left)
        {
            body["essaisRestants"] = left;
        }

        HttpResponseMessage answer = ManagementApiStandIn.Answer(status, body);
        if (retryAfter is { } delay)
        {
            answer.Headers.RetryAfter = new RetryConditionHeaderValue(delay);
        }

        return answer;
    }

    private static string Masked(string email)
        => email.IndexOf('@') is var at and > 0 ? email[0] + "***" + email[at..] : "***";

    /// <summary>RFC 6238: HMAC-SHA1 over the 30-second step, dynamically truncated to six digits.</summary>
    private static string Totp(byte[] secret, DateTimeOffset now)
    {
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, now.ToUnixTimeSeconds() / 30);
        byte[] hash = HMACSHA1.HashData(secret, counter);
        int offset = hash[^1] & 0x0F;
        return ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");
    }

    private sealed record Call(HttpRequestMessage Request, string Rest, JsonObject? Body)
    {
        public string? Fingerprint => Request.Options.TryGetValue(_certificate, out string? fingerprint) ? fingerprint : null;

        public string? Bearer => Request.Headers.Authorization is { Scheme: "Bearer", Parameter: { } token } ? token : null;

        public string? Text(string name) => Body?[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

        public int? Number(string name) => Body?[name] is JsonValue value && value.TryGetValue(out int number) ? number : null;

        public bool? Flag(string name) => Body?[name] is JsonValue value && value.TryGetValue(out bool flag) ? flag : null;

        public string? Query(string name) => HttpUtility.ParseQueryString(Request.RequestUri!.Query)[name];
    }

    /// <summary>The TLS session: every request it carries comes with its client certificate's fingerprint.</summary>
    private sealed class ClientCertificate(HttpMessageHandler server, string fingerprint) : DelegatingHandler(server)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A handler given client certificates, such as HttpClientHandler, presents them during
            // the TLS handshake. This one sends no certificate and only sets its fingerprint in
            // the request's Options, where Call.Fingerprint reads it back.
            request.Options.Set(_certificate, fingerprint);
            return base.SendAsync(request, cancellationToken);
        }

        // The server outlives its connections.
        protected override void Dispose(bool disposing)
        {
        }
    }

    private sealed class Account
    {
        public required string Name { get; init; }
        public required string Role { get; set; }
        public string? Password { get; set; }
        public byte[]? TotpSecret { get; init; }
        public List<string> Tenants { get; set; } = [];
    }

    private sealed class Tenant
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public string? TunnelName { get; set; }
    }

    private sealed class Code
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required string Text { get; init; }
        public required EnrollmentCode Parsed { get; init; }
        public required string Edition { get; init; }
        public required string Locator { get; init; }
        public required string Account { get; init; }
        public required string Email { get; init; }
        public required string Tenant { get; init; }
        public required string Role { get; init; }
        public required string Application { get; init; }
        public required string CreatedBy { get; init; }
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset ExpiresAt { get; init; }
        public string State { get; set; } = "en_attente";
        public string? Challenge { get; set; }
        public string? Fingerprint { get; set; }
        public string? Pin { get; set; }
        public int PinAttemptsLeft { get; set; }
        public int PinSends { get; set; }
        public List<DateTimeOffset> Claims { get; } = [];
        public DateTimeOffset? ClaimedAt { get; set; }
        public DateTimeOffset? ConfirmedAt { get; set; }
        public DateTimeOffset? RevokedAt { get; set; }
    }

    private sealed class Key
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required string Secret { get; set; }
        public required string Name { get; init; }
        public string? Account { get; init; }
        public string? Fingerprint { get; init; }
        public bool AllowAdmin { get; init; }
        public string? Previous { get; set; }
        public DateTimeOffset? PreviousExpiresAt { get; set; }
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? RenewedAt { get; set; }
        public DateTimeOffset? RevokedAt { get; set; }
    }

    private sealed class Peer
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required string Tenant { get; init; }
        public required string SubjectSource { get; init; }
        public string? SubjectId { get; init; }
        public string? ObjectGuid { get; init; }
        public required string Upn { get; init; }
        public required string Device { get; init; }
        public required string Profile { get; init; }
        public required string Platform { get; init; }
        public int Address { get; init; }
        public string Status { get; set; } = "active";
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public required string CreatedBy { get; init; }
        public DateTimeOffset? RevokedAt { get; set; }
        public DateTimeOffset? SuspendedAt { get; set; }
        public long Serial { get; set; }
        public DateTimeOffset? PublishedAt { get; set; }
        public DateTimeOffset? LinkExpiresAt { get; set; }
        public bool InstallKeyAvailable { get; set; }
        public DateTimeOffset? InstallKeyExpiresAt { get; set; }
        public JsonObject? Welcome { get; set; }
        public bool KeepTunnels { get; set; }
        public bool OwnTunnels { get; set; }
        public string? IdempotencyKey { get; init; }
        public string? Request { get; init; }
        public string? IssuedKey { get; set; }
        public string? IssuedLink { get; set; }
    }

    private sealed class Profile
    {
        public string? Tenant { get; init; }
        public required string Name { get; init; }
        public int First { get; set; }
        public int Last { get; set; }
        public bool ApiAllowed { get; set; }
        public bool IsSystem { get; init; }
        public string[] Destinations { get; set; } = [];
    }

    private sealed record Destination(string Id, string Label, string Host, string Protocol, int Port);

    private sealed record Person(Guid ObjectGuid, string Upn, string DisplayName, string Login, Guid? Unit, bool Enabled);
}
