/*
 * Declares the error-code strings an ApiAnswer can carry in Code, as constants that callers pass
 * to ApiAnswer.Is for exact ordinal matching. All gathers them by reflection over the literal
 * string fields, and IsCode checks that a string has the allowed shape of a code.
 */
namespace ZalvaRa.Packaging.Api;

public static class ApiErrorCodes
{
    /// <summary>
    /// Each value is made only of lowercase letters and underscores, so every one passes IsCode; a
    /// new value with upper case, spaces or more than 64 characters would fail it.
    /// </summary>
    public const string VpnRequired = "vpn_requis";
    public const string SourceRefused = "source_refusee";
    public const string EmailUnavailable = "courriel_indisponible";
    /// <summary>
    /// Matching is exact and ordinal, so related outcomes such as an invalid, already used or
    /// expired code are separate values, and a test for one does not catch the others.
    /// </summary>
    public const string CodeInvalid = "code_invalide";
    public const string ChallengeInvalid = "defi_invalide";
    public const string CodeAlreadyUsed = "code_deja_utilise";
    public const string CodeExpired = "code_expire";
    /// <summary>
    /// The four PIN values are separate from TooManyAttempts below; an answer's remaining PIN
    /// attempts travel in PinAttemptsLeft, not inside these strings.
    /// </summary>
    public const string PinMalformed = "nip_mal_forme";
    public const string PinExpired = "nip_expire";
    public const string PinInvalid = "nip_invalide";
    public const string PinRequired = "nip_requis";
    public const string TooManyAttempts = "trop_de_tentatives";
    public const string ApiKeyInvalid = "cle_api_invalide";
    public const string TokenInvalid = "jeton_invalide";
    public const string RefreshTokenInvalid = "jeton_renouvellement_invalide";
    public const string CredentialsInvalid = "identifiants_invalides";
    public const string MfaRequired = "amf_requise";
    public const string MfaNotConfigured = "amf_non_configuree";
    public const string CertificateRefused = "certificat_refuse";
    public const string AccessRefused = "acces_refuse";
    public const string ClientRefused = "client_refuse";
    public const string TenantRequired = "tenant_requis";
    public const string TenantRefused = "tenant_refuse";
    public const string TenantUnknown = "tenant_inconnu";
    public const string PeerNotFound = "pair_introuvable";
    public const string PeerRevoked = "pair_revoque";
    public const string PeerSuspended = "pair_suspendu";
    public const string PeerNotRevoked = "pair_non_revoque";
    public const string PlatformOther = "plateforme_autre";
    public const string PlatformWindows = "plateforme_windows";
    public const string PlatformInvalid = "plateforme_invalide";
    public const string KeyExpired = "cle_expiree";
    public const string PackageMissing = "paquet_absent";
    public const string ConfigMissing = "config_absente";
    public const string WelcomeInvalid = "welcome_invalide";
    public const string UpnInvalid = "upn_invalide";
    public const string DeviceInvalid = "appareil_invalide";
    public const string DeviceExisting = "appareil_existant";
    public const string ProfileUnknown = "profil_inconnu";
    public const string ObjectGuidInvalid = "objectguid_invalide";
    public const string ExpiryInvalid = "expiration_invalide";
    /// <summary>
    /// Exhausted, out-of-reserve and overlapping ranges are three distinct codes, so a caller that
    /// handles range errors must test for each one.
    /// </summary>
    public const string RangeExhausted = "plage_epuisee";
    public const string IdempotencyConflict = "idempotence_conflit";
    public const string SubjectSourceInvalid = "source_sujet_invalide";
    public const string SubjectSourceRefused = "source_sujet_refusee";
    public const string ProfileRefused = "profil_refuse";
    public const string ProfileInvalid = "profil_invalide";
    public const string RangeOutOfReserve = "plage_hors_reserve";
    public const string DestinationRefused = "destination_refusee";
    public const string ProfileExisting = "profil_existant";
    public const string ProfileProtected = "profil_protege";
    public const string RangeOverlaps = "plage_chevauche";
    public const string ProfileInUse = "profil_utilise";
    public const string ProfileNotFound = "profil_introuvable";
    public const string FirewallRefused = "pare_feu_refuse";
    public const string FirewallUnavailable = "pare_feu_indisponible";
    public const string EmailInvalid = "courriel_invalide";
    public const string UrlInvalid = "url_invalide";
    /// <summary>
    /// Client codes sit in two places in this list, with ClientRefused near the access codes; All
    /// includes every one of them wherever it is declared.
    /// </summary>
    public const string ClientInvalid = "client_invalide";
    public const string ClientNotAllowed = "client_non_permis";
    public const string ClientIncomplete = "client_incomplet";
    public const string ClientRevoked = "client_revoque";
    public const string ClientNotFound = "client_introuvable";
    public const string ClientExisting = "client_existant";
    public const string RoleInvalid = "role_invalide";
    public const string AccountInvalid = "compte_invalide";
    public const string AccountNotAllowed = "compte_non_permis";
    public const string AccountNotFound = "compte_introuvable";
    public const string ActivationNotFound = "activation_introuvable";
    public const string EnrollmentNotFound = "enrolement_introuvable";
    public const string ScopeInvalid = "portee_invalide";
    public const string InstallRightsInvalid = "droits_invalides";
    public const string AccessInBundle = "acces_dans_lot";
    public const string TunnelNameInvalid = "nom_tunnel_invalide";
    public const string RequestInvalid = "requete_invalide";
    public const string ActorInvalid = "acteur_invalide";
    public const string Forbidden = "interdit";
    /// <summary>
    /// Directory and user values follow; All picks them up like every other public const string,
    /// with no separate registration step.
    /// </summary>
    public const string DirectoryNotConfigured = "annuaire_non_configure";
    public const string DirectoryUnreachable = "annuaire_injoignable";
    public const string UserNotFound = "usager_introuvable";
    public const string UserInactive = "usager_inactif";
    public const string UserWithoutUpn = "usager_sans_upn";
    /// <summary>
    /// A new code must be a public const string: All would skip a private const, a static readonly
    /// field or a property.
    /// </summary>
    public const string OuNotFound = "ou_introuvable";

    /// <summary>Todos los códigos declarados arriba.</summary>
    public static IReadOnlyList<string> All { get; } = new List<string>(
        typeof(ApiErrorCodes).GetFields().Where(field => field.IsLiteral && field.FieldType == typeof(string)).Select(field => (string)field.GetRawConstantValue()!));

    /// <summary>
    /// Accepts 1 to 64 characters, each a lowercase ASCII letter, digit or underscore; for example
    /// "nip_expire" passes, while null, "" and "Nip" return false without throwing.
    /// </summary>
    public static bool IsCode(string? value) { return value != null && value.Length is > 0 and <= 64 && value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_'); }
}
