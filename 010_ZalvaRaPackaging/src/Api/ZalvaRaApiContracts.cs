using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

/// <summary>État retourné par l'API.</summary>
public sealed class ApiStatusInfo
{
    /// <summary>État textuel retourné par l'API.</summary>
    [JsonPropertyName("etat")]
    public string? State { get; init; }

    /// <summary>Version de l'API.</summary>
    [JsonPropertyName("version")]
    public string? Version { get; init; }

    /// <summary>Indique si l'API fonctionne en mode sans action.</summary>
    [JsonPropertyName("simulation")]
    public bool? Simulation { get; init; }
}

/// <summary>Réponse anonyme d'état de santé de l'API.</summary>
public sealed class HealthInfo
{
    /// <summary>État retourné par l'API, habituellement <c>ok</c>.</summary>
    [JsonPropertyName("etat")]
    public string? State { get; init; }
}

/// <summary>Destination joignable par un pair.</summary>
public sealed class DestinationRecord
{
    /// <summary>Identifiant stable de la destination.</summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    /// <summary>Libellé affiché aux utilisateurs.</summary>
    [JsonPropertyName("label")]
    public string? Label { get; init; }

    /// <summary>Hôte ou adresse de la destination.</summary>
    [JsonPropertyName("host")]
    public string? Host { get; init; }

    /// <summary>Protocole applicatif utilisé pour joindre la destination.</summary>
    [JsonPropertyName("proto")]
    public string? Protocol { get; init; }

    /// <summary>Port applicatif de la destination.</summary>
    [JsonPropertyName(name: "port"), JsonConverter(typeof(LenientTextConverter))]
    public string? Port { get; init; }
}

/// <summary>Profil d'administration renvoyé par l'API.</summary>
public sealed class AdminProfile
{
    /// <summary>Tenant auquel le profil s'applique.</summary>
    [JsonPropertyName("tenant")]
    public string? Tenant { get; init; }

    /// <summary>Identifiant du profil.</summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// <summary>Prénom de l'utilisateur autorisé.</summary>
    [JsonPropertyName("first"), JsonConverter(typeof(LenientTextConverter))]
    public string? First { get; init; }

    /// <summary>Nom de l'utilisateur autorisé.</summary>
    [JsonPropertyName("last"), JsonConverter(typeof(LenientTextConverter))]
    public string? Last { get; init; }

    /// <summary>Autorise l'accès à l'API.</summary>
    [JsonPropertyName("apiAllowed")]
    public bool? ApiAllowed { get; init; }

    /// <summary>Identifie un profil système non supprimable.</summary>
    [JsonPropertyName("systeme")]
    public bool? IsSystem { get; init; }

    /// <summary>Destinations accessibles au profil.</summary>
    [JsonPropertyName("destinations")]
    public IReadOnlyList<string>? Destinations { get; init; }
}

/// <summary>Défi renvoyé par l'API.</summary>
public sealed class ChallengeInfo
{
    /// <summary>Ne consigne jamais le défi.</summary>
    public override string ToString() => "ChallengeInfo { Challenge = **** }";

    /// <summary>Défi renvoyé par l'API.</summary>
    [JsonPropertyName("challenge")]
    public string? Challenge { get; init; }

    /// <summary>Durée de validité du défi côté API.</summary>
    [JsonPropertyName("expiresIn")]
    public int? ExpiresIn { get; init; }
}

/// <summary>Code provisoire renvoyé par l'API.</summary>
public sealed class ClaimInfo
{
    /// <summary>Ne consigne jamais le code d'usage unique.</summary>
    public override string ToString() => $"ClaimInfo {{ Code = ****, ExpiresIn = {ExpiresIn} }}";

    /// <summary>Code d'usage unique.</summary>
    [JsonPropertyName("code")]
    public string? Code { get; init; }

    /// <summary>Adresse anonymisée utilisée pour la confirmation.</summary>
    [JsonPropertyName("courriel")]
    public string? MaskedEmail { get; init; }

    /// <summary>Durée de validité annoncée par l'API, en secondes.</summary>
    [JsonPropertyName("expiresIn")]
    public int? ExpiresIn { get; init; }
}

/// <summary>Enveloppe de confirmation renvoyée par l'API.</summary>
internal sealed class ConfirmInfo
{
    /// <summary>Ne consigne jamais l'enveloppe.</summary>
    public override string ToString() => "ConfirmInfo { Envelope = **** }";

    /// <summary>Enveloppe de confirmation.</summary>
    [JsonPropertyName("envelope")]
    public string? Envelope { get; init; }
}

/// <summary>Code provisoire créé par l'API, consigné sans jamais retenir son secret.</summary>
public sealed class IssuedConfiguratorCode
{
    /// <summary>Empêche l'affichage du secret dans les traces, diagnostics et exceptions.</summary>
    public override string ToString() => "IssuedConfiguratorCode { Code = **** }";

    /// <summary>Secret du code. Il n'est jamais persisté par les services.</summary>
    [JsonPropertyName("code")]
    [JsonInclude]
    internal string? Code { get; init; }

    /// <summary>Enrôlement issu du code.</summary>
    [JsonPropertyName("activation")]
    public ConfiguratorCodeRecord? Activation { get; init; }
}

/// <summary>Droits d'installation demandés pour la clé d'installation.</summary>
public sealed record InstallRights
{
    /// <summary>La désinstallation peut conserver les pairs officiels de la clé.</summary>
    [JsonPropertyName("allowKeepTunnelsOnUninstall")]
    public bool AllowKeepTunnelsOnUninstall { get; init; }

    /// <summary>L'installateur peut ajouter ses propres pairs.</summary>
    [JsonPropertyName("allowOwnTunnels")]
    public bool AllowOwnTunnels { get; init; }
}

/// <summary>Droits effectifs de la clé : les demandes sont plafonnées par sa fiche d'administration.</summary>
public sealed record EffectiveInstallRights
{
    /// <summary>La désinstallation peut conserver les pairs officiels de la clé.</summary>
    [JsonPropertyName("allowKeepTunnelsOnUninstall")]
    [JsonRequired]
    public bool AllowKeepTunnelsOnUninstall { get; init; }

    /// <summary>L'installateur a le droit d'ajouter ses propres pairs.</summary>
    [JsonPropertyName("allowOwnTunnels")]
    [JsonRequired]
    public bool AllowOwnTunnels { get; init; }

    /// <summary>L'installation peut modifier les pairs déjà présents sur le poste.</summary>
    [JsonPropertyName("editPreinstalled")]
    [JsonRequired]
    public bool EditPreinstalled { get; init; }
}

/// <summary>Clé API renvoyée à l'administrateur : le secret et la fiche stockée par l'API.</summary>
public sealed class IssuedApiClient
{
    /// <summary>Empêche l'affichage du secret dans les traces, diagnostics et exceptions.</summary>
    public override string ToString() => "IssuedApiClient { Key = **** }";

    /// <summary>Secret de la clé API. Le service ne le persiste jamais.</summary>
    [JsonPropertyName("cle")]
    [JsonInclude]
    internal string? Key { get; init; }

    /// <summary>Fiche de la clé API créée par l'API.</summary>
    [JsonPropertyName("client")]
    public ApiClientRecord? Client { get; init; }
}

/// <summary>Enrôlement de l'Application renvoyé à l'administrateur.</summary>
public sealed class IssuedAppEnrollment
{
    /// <summary>Empêche l'affichage du secret dans les traces, diagnostics et exceptions.</summary>
    public override string ToString() => "IssuedAppEnrollment { Code = **** }";

    /// <summary>Secret de l'enrôlement. Le service ne le persiste jamais.</summary>
    [JsonPropertyName("code")]
    [JsonInclude]
    internal string? Code { get; init; }

    /// <summary>Fiche d'enrôlement créée par l'API.</summary>
    [JsonPropertyName("enrolement")]
    public AppEnrollmentRecord? Enrollment { get; init; }
}

/// <summary>Fiche publique d'un enrôlement de l'Application renvoyée par l'API.</summary>
public sealed class AppEnrollmentRecord
{
    /// <summary>Ne recopie jamais le secret.</summary>
    public override string ToString() => $"AppEnrollmentRecord {{ Id = {Id}, State = {State} }}";

    /// <summary>Identifiant stable.</summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    /// <summary>Application visée.</summary>
    [JsonPropertyName("application")]
    public string? Application { get; init; }

    /// <summary>Compte initial de l'utilisateur.</summary>
    [JsonPropertyName("compte")]
    public string? Account { get; init; }

    /// <summary>Date de création en heure de Québec.</summary>
    [JsonPropertyName("creeLe")]
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>Administrateur à l'origine de l'enrôlement.</summary>
    [JsonPropertyName("creePar")]
    public string? CreatedBy { get; init; }

    /// <summary>Date d'expiration en heure de Québec.</summary>
    [JsonPropertyName("expireLe")]
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>État courant : <c>emis</c>, <c>utilise</c>, <c>expire</c> ou <c>revoque</c>.</summary>
    [JsonPropertyName("etat")]
    public string? State { get; init; }

    /// <summary>Date de consommation par l'Application.</summary>
    [JsonPropertyName("utiliseLe")]
    public DateTimeOffset? UsedAt { get; init; }

    /// <summary>Date de révocation manuelle.</summary>
    [JsonPropertyName("revoqueLe")]
    public DateTimeOffset? RevokedAt { get; init; }

    /// <summary>Date d'activation du mot de passe par la personne.</summary>
    [JsonPropertyName("motDePasseActiveLe")]
    public DateTimeOffset? PasswordActivatedAt { get; init; }
}

/// <summary>Demande de création d'un enrôlement de l'Application envoyée à l'API.</summary>
public sealed class AppEnrollmentRequest
{
    /// <summary>Application visée.</summary>
    [JsonPropertyName("application")]
    public string? Application { get; init; }

    /// <summary>Compte initial de l'utilisateur.</summary>
    [JsonPropertyName("compte")]
    public string? Account { get; init; }

    /// <summary>URL HTTPS de l'API du tenant.</summary>
    [JsonPropertyName("apiUrl")]
    public string? ApiUrl { get; init; }

    /// <summary>Durée de vie du code, en heures.</summary>
    [JsonPropertyName("expiresHours")]
    public int? ExpiresHours { get; init; }

    /// <summary>Grâce d'offline acceptée à l'usage, en heures.</summary>
    [JsonPropertyName("graceHours")]
    public int? GraceHours { get; init; }
}

/// <summary>Demande de création d'un code configurateur envoyée à l'API.</summary>
public sealed class ConfiguratorCodeRequest
{
    /// <summary>Application visée.</summary>
    [JsonPropertyName("application")]
    public string? Application { get; init; }

    /// <summary>Compte initial de l'utilisatrice ou de l'utilisateur.</summary>
    [JsonPropertyName("compte")]
    public string? Account { get; init; }

    /// <summary>Adresse de l'utilisatrice ou de l'utilisateur.</summary>
    [JsonPropertyName("email")]
    public string? Email { get; init; }

    /// <summary>Nom public du tenant.</summary>
    [JsonPropertyName("tenant")]
    public string? Tenant { get; init; }

    /// <summary>URL HTTPS de l'API qui traitera le code.</summary>
    [JsonPropertyName("apiUrl")]
    public string? ApiUrl { get; init; }

    /// <summary>Rôle accordé par le code.</summary>
    [JsonPropertyName("role")]
    public string? Role { get; init; }

    /// <summary>Sujets accordés par le code.</summary>
    [JsonPropertyName("sujets")]
    public IReadOnlyList<string>? Subjects { get; init; }

    /// <summary>Durée de vie du code, en heures.</summary>
    [JsonPropertyName("expiresHours")]
    public int? ExpiresHours { get; init; }

    /// <summary>Grâce d'offline acceptée à l'usage, en heures.</summary>
    [JsonPropertyName("graceHours")]
    public int? GraceHours { get; init; }

    /// <summary>Autorise le rattachement à un nouveau poste.</summary>
    [JsonPropertyName("rebind")]
    public bool? Rebind { get; init; }
}

/// <summary>Fiche publique d'un code configurateur renvoyée par l'API.</summary>
public sealed class ConfiguratorCodeRecord
{
    /// <summary>Ne recopie jamais le secret du code.</summary>
    public override string ToString() => $"ConfiguratorCodeRecord {{ Id = {Id}, State = {State} }}";

    /// <summary>Identifiant stable.</summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    /// <summary>Application visée.</summary>
    [JsonPropertyName("application")]
    public string? Application { get; init; }

    /// <summary>Compte initial de l'utilisatrice ou de l'utilisateur.</summary>
    [JsonPropertyName("compte")]
    public string? Account { get; init; }

    /// <summary>Adresse anonymisée.</summary>
    [JsonPropertyName("courriel")]
    public string? MaskedEmail { get; init; }

    /// <summary>Genre du code.</summary>
    [JsonPropertyName("genre")]
    public string? Kind { get; init; }

    /// <summary>Nom public du tenant.</summary>
    [JsonPropertyName("tenant")]
    public string? Tenant { get; init; }

    /// <summary>Date de création en heure de Québec.</summary>
    [JsonPropertyName("creeLe")]
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>Administrateur à l'origine de l'enrôlement.</summary>
    [JsonPropertyName("creePar")]
    public string? CreatedBy { get; init; }

    /// <summary>Date d'expiration en heure de Québec.</summary>
    [JsonPropertyName("expireLe")]
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>État courant : <c>emis</c>, <c>reclame</c>, <c>confirme</c>, <c>expire</c> ou <c>revoque</c>.</summary>
    [JsonPropertyName("etat")]
    public string? State { get; init; }

    /// <summary>Date de réclamation du code.</summary>
    [JsonPropertyName("reclameLe")]
    public DateTimeOffset? ClaimedAt { get; init; }

    /// <summary>Date de confirmation provisoire.</summary>
    [JsonPropertyName("confirmeLe")]
    public DateTimeOffset? ConfirmedAt { get; init; }

    /// <summary>Date de consommation durable.</summary>
    [JsonPropertyName("consommeLe")]
    public DateTimeOffset? ConsumedAt { get; init; }

    /// <summary>Date de révocation manuelle.</summary>
    [JsonPropertyName("revoqueLe")]
    public DateTimeOffset? RevokedAt { get; init; }

    /// <summary>Nombre de NIP déjà envoyés.</summary>
    [JsonPropertyName("nipEnvois")]
    public int? PinSends { get; init; }
}

/// <summary>Demande de création ou de renouvellement d'une clé API envoyée à l'API.</summary>
public sealed class ApiClientRequest
{
    /// <summary>Nom lisible du tenant et du poste source.</summary>
    [JsonPropertyName("nom")]
    public string? Name { get; init; }

    /// <summary>Autorise l'appel aux routes d'administration.</summary>
    [JsonPropertyName("allowAdmin")]
    public bool AllowAdmin { get; init; }

    /// <summary>Sujets autorisés pour la clé API.</summary>
    [JsonPropertyName("sujets")]
    public IReadOnlyList<string>? Subjects { get; init; }

    /// <summary>Sources autorisées pour la clé API.</summary>
    [JsonPropertyName("sources")]
    public IReadOnlyList<string>? Sources { get; init; }

    /// <summary>Empreinte SHA-256 du certificat.</summary>
    [JsonPropertyName("certSha256")]
    public string? CertificateSha256 { get; init; }
}

/// <summary>Fiche publique d'une clé API renvoyée par l'API hors de sa valeur secrète.</summary>
public sealed class ApiClientRecord
{
    /// <summary>Ne consigne jamais la valeur de la clé API.</summary>
    public override string ToString() => $"ApiClientRecord {{ Id = {Id} }}";

    /// <summary>Identifiant stable de la clé API.</summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    /// <summary>Nom lisible du tenant et du poste source.</summary>
    [JsonPropertyName("nom")]
    public string? Name { get; init; }

    /// <summary>Préfixe public de la clé API.</summary>
    [JsonPropertyName("prefixe")]
    public string? Prefix { get; init; }

    /// <summary>Autorise les routes d'administration.</summary>
    [JsonPropertyName("allowAdmin")]
    public bool? AllowAdmin { get; init; }

    /// <summary>Sujets autorisés pour la clé API.</summary>
    [JsonPropertyName("sujets")]
    public IReadOnlyList<string>? Subjects { get; init; }

    /// <summary>Sources autorisées pour la clé API.</summary>
    [JsonPropertyName("sources")]
    public IReadOnlyList<string>? Sources { get; init; }

    /// <summary>Empreinte SHA-256 du certificat.</summary>
    [JsonPropertyName("certSha256")]
    public string? CertificateSha256 { get; init; }

    /// <summary>Autorise la publication.</summary>
    [JsonPropertyName("publication")]
    public bool? Publication { get; init; }

    /// <summary>Date de création en heure de Québec.</summary>
    [JsonPropertyName("creeLe")]
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>Date du dernier renouvellement en heure de Québec.</summary>
    [JsonPropertyName("renouveleLe")]
    public DateTimeOffset? RenewedAt { get; init; }

    /// <summary>Date de révocation en heure de Québec.</summary>
    [JsonPropertyName("revoqueLe")]
    public DateTimeOffset? RevokedAt { get; init; }

    /// <summary>Date de fin de la grâce de rotation en heure de Québec.</summary>
    [JsonPropertyName("ancienneCleExpire")]
    public DateTimeOffset? PreviousKeyExpiresAt { get; init; }
}

/// <summary>Un utilisateur ou un poste de l'annuaire, tel que l'unité le renvoie.</summary>
/// <remarks>
/// Le nom est rendu tel quel pour l'affichage seulement. Rien d'autre n'en est déduit.
/// </remarks>
public sealed class DirectoryUser
{
    /// <summary>Identifiant stable du compte dans l'annuaire.</summary>
    [JsonPropertyName("objectGuid")]
    public string? ObjectGuid { get; init; }

    /// <summary>Nom principal de l'utilisateur.</summary>
    [JsonPropertyName("upn")]
    public string? Upn { get; init; }

    /// <summary>Nom affiché dans l'annuaire.</summary>
    [JsonPropertyName("displayName")]
    public string? DisplayName { get; init; }

    /// <summary>Nom de compte local.</summary>
    [JsonPropertyName("sAMAccountName")]
    public string? SamAccountName { get; init; }

    /// <summary>Service déclaré dans l'annuaire.</summary>
    [JsonPropertyName("department")]
    public string? Department { get; init; }

    /// <summary>Indique si le compte est actif.</summary>
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; init; }

    /// <summary>Nombre d'accès déjà rattachés au compte.</summary>
    [JsonPropertyName("existingAccesses")]
    public int? ExistingAccesses { get; init; }

    /// <summary>Identifiant du compte, ou <see cref="Guid.Empty"/> s'il ne peut pas être lu.</summary>
    public Guid AccountGuid => Guid.TryParseExact(ObjectGuid, "D", out Guid value) ? value : Guid.Empty;

    /// <summary>Empêche une trace ou une exception d'afficher le nom du compte.</summary>
    public override string ToString() => "DirectoryUser";
}

/// <summary>Une unité organisationnelle de l'annuaire, pour borner la recherche d'une demande.</summary>
public sealed class DirectoryOu
{
    /// <summary>Identifiant stable de l'unité dans l'annuaire.</summary>
    [JsonPropertyName("objectGuid")]
    public string? ObjectGuid { get; init; }

    /// <summary>Nom de l'unité.</summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// <summary>Indique si l'unité contient d'autres unités.</summary>
    [JsonPropertyName("hasChildren")]
    public bool? HasChildren { get; init; }

    /// <summary>Identifiant de l'unité, ou <see cref="Guid.Empty"/> s'il ne peut pas être lu.</summary>
    public Guid UnitGuid => Guid.TryParseExact(ObjectGuid, "D", out Guid value) ? value : Guid.Empty;

    /// <summary>Empêche une trace ou une exception d'afficher le nom de l'unité.</summary>
    public override string ToString() => "DirectoryOu";
}

/// <summary>Enveloppe de la liste des unités, telle que l'unité la renvoie.</summary>
public sealed class DirectoryOuList
{
    /// <summary>Unités renvoyées par l'unité.</summary>
    [JsonPropertyName("ous")]
    public List<DirectoryOu>? Ous { get; init; }

    /// <summary>Empêche une trace ou une exception d'afficher la liste.</summary>
    public override string ToString() => $"DirectoryOuList {{ Count = {Ous?.Count ?? 0} }}";
}

/// <summary>Résultat d'une recherche dans l'annuaire.</summary>
public sealed class DirectorySearchResult
{
    /// <summary>Entrées de l'annuaire trouvées, bornées aux 25 premières.</summary>
    [JsonPropertyName("users")]
    public List<DirectoryUser>? Users { get; init; }

    /// <summary>Indique que l'annuaire en avait davantage : la recherche doit être affinée.</summary>
    [JsonPropertyName("truncated")]
    public bool? Truncated { get; init; }

    /// <summary>Empêche une trace ou une exception d'afficher les résultats d'une recherche.</summary>
    public override string ToString() =>
        $"DirectorySearchResult {{ Count = {Users?.Count ?? 0}, Truncated = {Truncated} }}";
}

/// <summary>Demande de création d'une clé d'installation envoyée à l'API.</summary>
public sealed class InstallKeyRequest
{
    /// <summary>Expiration de la clé d'installation.</summary>
    [JsonPropertyName("installKeyExpiresAt")]
    public DateTimeOffset? InstallKeyExpiresAt { get; init; }

    /// <summary>Marque la clé d'installation sans date d'expiration.</summary>
    [JsonPropertyName("installKeyNoExpiry")]
    public bool? InstallKeyNoExpiry { get; init; }

    /// <summary>Message d'accueil de l'installateur.</summary>
    [JsonPropertyName("welcome")]
    public WelcomeData? Welcome { get; init; }

    /// <summary>Droits d'installation demandés.</summary>
    [JsonPropertyName("installRights")]
    public InstallRights? InstallRights { get; init; }
}

/// <summary>Demande de création d'un pair envoyée à l'API.</summary>
public sealed class NewPeerRequest
{
    /// <summary>Identifiant stable du compte dans l'annuaire.</summary>
    [JsonPropertyName("objectGuid")]
    public string? ObjectGuid { get; init; }
    /// <summary>Axe validé de la personne ou du poste.</summary>
    [JsonPropertyName("subjectSource")]
    public string? SubjectSource { get; init; }

    /// <summary>Identifiant validé de la personne ou du poste.</summary>
    [JsonPropertyName("subjectId")]
    public string? SubjectId { get; init; }

    /// <summary>Nom principal du compte.</summary>
    [JsonPropertyName("upn")]
    public string? Upn { get; init; }

    /// <summary>Poste visé par la demande.</summary>
    [JsonPropertyName("device")]
    public string? Device { get; init; }

    /// <summary>Profil choisi.</summary>
    [JsonPropertyName("profile")]
    public string? Profile { get; init; }

    /// <summary>Plateforme du poste.</summary>
    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    /// <summary>Expiration de la clé d'installation.</summary>
    [JsonPropertyName("installKeyExpiresAt")]
    public DateTimeOffset? InstallKeyExpiresAt { get; init; }

    /// <summary>Marque la clé d'installation sans date d'expiration.</summary>
    [JsonPropertyName("installKeyNoExpiry")]
    public bool? InstallKeyNoExpiry { get; init; }

    /// <summary>Message d'accueil de l'installateur.</summary>
    [JsonPropertyName("welcome")]
    public WelcomeData? Welcome { get; init; }

    /// <summary>Droits d'installation demandés.</summary>
    [JsonPropertyName("installRights")]
    public InstallRights? InstallRights { get; init; }
}

/// <summary>Préférences embarquées dans l'installateur généré.</summary>
public sealed class InstallOptionsData
{
    /// <summary>Démarrage automatique de l'application.</summary>
    [JsonPropertyName("autoStart")]
    public bool? AutoStart { get; init; }

    /// <summary>Raccourci sur le bureau.</summary>
    [JsonPropertyName("desktopShortcut")]
    public bool? DesktopShortcut { get; init; }

    /// <summary>Connexion à la fin de l'installation.</summary>
    [JsonPropertyName("connectAtEnd")]
    public bool? ConnectAtEnd { get; init; }
}
