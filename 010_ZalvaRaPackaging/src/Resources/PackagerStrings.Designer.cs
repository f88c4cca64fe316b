namespace ZalvaRa.Packaging.Resources;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public class PackagerStrings
{
    private static global::System.Resources.ResourceManager resourceMan;
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal PackagerStrings()
    {
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager
    {
        get
        {
            if ((resourceMan == null))
            {
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZalvaRa.Packaging.Resources.PackagerStrings", typeof(PackagerStrings).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Globalization.CultureInfo Culture
    {
        get
        {
            return resourceCulture;
        }
        set
        {
            resourceCulture = value;
        }
    }
    
    public static string Access_ActionOpenActions {
        get {
            return ResourceManager.GetString("Access_ActionOpenActions", resourceCulture);
        }
    }
    
    public static string Access_ActionsFor {
        get {
            return ResourceManager.GetString("Access_ActionsFor", resourceCulture);
        }
    }
    
    public static string Access_ColumnCreated {
        get {
            return ResourceManager.GetString("Access_ColumnCreated", resourceCulture);
        }
    }
    
    public static string Access_ColumnDevice {
        get {
            return ResourceManager.GetString("Access_ColumnDevice", resourceCulture);
        }
    }
    
    public static string Access_ColumnEditPreinstalled {
        get {
            return ResourceManager.GetString("Access_ColumnEditPreinstalled", resourceCulture);
        }
    }
    
    public static string Access_ColumnInstallKey {
        get {
            return ResourceManager.GetString("Access_ColumnInstallKey", resourceCulture);
        }
    }
    
    public static string Access_ColumnIp {
        get {
            return ResourceManager.GetString("Access_ColumnIp", resourceCulture);
        }
    }
    
    public static string Access_ColumnKeepTunnels {
        get {
            return ResourceManager.GetString("Access_ColumnKeepTunnels", resourceCulture);
        }
    }
    
    public static string Access_ColumnOwnTunnels {
        get {
            return ResourceManager.GetString("Access_ColumnOwnTunnels", resourceCulture);
        }
    }
    
    public static string Access_ColumnPlatform {
        get {
            return ResourceManager.GetString("Access_ColumnPlatform", resourceCulture);
        }
    }
    
    public static string Access_ColumnProfile {
        get {
            return ResourceManager.GetString("Access_ColumnProfile", resourceCulture);
        }
    }
    
    public static string Access_ColumnPublished {
        get {
            return ResourceManager.GetString("Access_ColumnPublished", resourceCulture);
        }
    }
    
    public static string Access_ColumnStatus {
        get {
            return ResourceManager.GetString("Access_ColumnStatus", resourceCulture);
        }
    }
    
    public static string Access_ColumnUser {
        get {
            return ResourceManager.GetString("Access_ColumnUser", resourceCulture);
        }
    }
    
    public static string Access_ColumnWelcome {
        get {
            return ResourceManager.GetString("Access_ColumnWelcome", resourceCulture);
        }
    }
    
    public static string Access_DetailTitle {
        get {
            return ResourceManager.GetString("Access_DetailTitle", resourceCulture);
        }
    }
    
    public static string Access_EmptyHint {
        get {
            return ResourceManager.GetString("Access_EmptyHint", resourceCulture);
        }
    }
    
    public static string Access_EmptyTitle {
        get {
            return ResourceManager.GetString("Access_EmptyTitle", resourceCulture);
        }
    }
    
    public static string Access_FilterProfile {
        get {
            return ResourceManager.GetString("Access_FilterProfile", resourceCulture);
        }
    }
    
    public static string Access_InstallKeyUsed {
        get {
            return ResourceManager.GetString("Access_InstallKeyUsed", resourceCulture);
        }
    }
    
    public static string Access_InstallKeyWaiting {
        get {
            return ResourceManager.GetString("Access_InstallKeyWaiting", resourceCulture);
        }
    }
    
    public static string Access_Intro {
        get {
            return ResourceManager.GetString("Access_Intro", resourceCulture);
        }
    }
    
    public static string Access_ListLabel {
        get {
            return ResourceManager.GetString("Access_ListLabel", resourceCulture);
        }
    }
    
    public static string Access_PlatformOther {
        get {
            return ResourceManager.GetString("Access_PlatformOther", resourceCulture);
        }
    }
    
    public static string Access_PlatformWindows {
        get {
            return ResourceManager.GetString("Access_PlatformWindows", resourceCulture);
        }
    }
    
    public static string Access_Refresh {
        get {
            return ResourceManager.GetString("Access_Refresh", resourceCulture);
        }
    }
    
    public static string Access_RightsNotApplicable {
        get {
            return ResourceManager.GetString("Access_RightsNotApplicable", resourceCulture);
        }
    }
    
    public static string Access_Search {
        get {
            return ResourceManager.GetString("Access_Search", resourceCulture);
        }
    }
    
    public static string Access_SearchButton {
        get {
            return ResourceManager.GetString("Access_SearchButton", resourceCulture);
        }
    }
    
    public static string Access_StatusActive {
        get {
            return ResourceManager.GetString("Access_StatusActive", resourceCulture);
        }
    }
    
    public static string Access_StatusRevoked {
        get {
            return ResourceManager.GetString("Access_StatusRevoked", resourceCulture);
        }
    }
    
    public static string Access_StatusSuspended {
        get {
            return ResourceManager.GetString("Access_StatusSuspended", resourceCulture);
        }
    }
    
    public static string Access_Summary {
        get {
            return ResourceManager.GetString("Access_Summary", resourceCulture);
        }
    }
    
    public static string Access_WelcomeNone {
        get {
            return ResourceManager.GetString("Access_WelcomeNone", resourceCulture);
        }
    }
    
    public static string Access_WelcomeSet {
        get {
            return ResourceManager.GetString("Access_WelcomeSet", resourceCulture);
        }
    }
    
    public static string Action_ClearWelcome {
        get {
            return ResourceManager.GetString("Action_ClearWelcome", resourceCulture);
        }
    }
    
    public static string Action_ClearWelcomeConfirm {
        get {
            return ResourceManager.GetString("Action_ClearWelcomeConfirm", resourceCulture);
        }
    }
    
    public static string Action_InstallKeyCreated {
        get {
            return ResourceManager.GetString("Action_InstallKeyCreated", resourceCulture);
        }
    }
    
    public static string Action_InstallKeyDays {
        get {
            return ResourceManager.GetString("Action_InstallKeyDays", resourceCulture);
        }
    }
    
    public static string Action_InstallKeyLabel {
        get {
            return ResourceManager.GetString("Action_InstallKeyLabel", resourceCulture);
        }
    }
    
    public static string Action_InstallKeyNoExpiry {
        get {
            return ResourceManager.GetString("Action_InstallKeyNoExpiry", resourceCulture);
        }
    }
    
    public static string Action_LinkCreated {
        get {
            return ResourceManager.GetString("Action_LinkCreated", resourceCulture);
        }
    }
    
    public static string Action_LinkLabel {
        get {
            return ResourceManager.GetString("Action_LinkLabel", resourceCulture);
        }
    }
    
    public static string Action_NewInstallKey {
        get {
            return ResourceManager.GetString("Action_NewInstallKey", resourceCulture);
        }
    }
    
    public static string Action_Publish {
        get {
            return ResourceManager.GetString("Action_Publish", resourceCulture);
        }
    }
    
    public static string Action_Published {
        get {
            return ResourceManager.GetString("Action_Published", resourceCulture);
        }
    }
    
    public static string Action_Purge {
        get {
            return ResourceManager.GetString("Action_Purge", resourceCulture);
        }
    }
    
    public static string Action_PurgeConfirm {
        get {
            return ResourceManager.GetString("Action_PurgeConfirm", resourceCulture);
        }
    }
    
    public static string Action_Purged {
        get {
            return ResourceManager.GetString("Action_Purged", resourceCulture);
        }
    }
    
    public static string Action_Relink {
        get {
            return ResourceManager.GetString("Action_Relink", resourceCulture);
        }
    }
    
    public static string Action_Resume {
        get {
            return ResourceManager.GetString("Action_Resume", resourceCulture);
        }
    }
    
    public static string Action_Resumed {
        get {
            return ResourceManager.GetString("Action_Resumed", resourceCulture);
        }
    }
    
    public static string Action_Revoke {
        get {
            return ResourceManager.GetString("Action_Revoke", resourceCulture);
        }
    }
    
    public static string Action_RevokeAllAdminLine {
        get {
            return ResourceManager.GetString("Action_RevokeAllAdminLine", resourceCulture);
        }
    }
    
    public static string Action_RevokeAllAdminNote {
        get {
            return ResourceManager.GetString("Action_RevokeAllAdminNote", resourceCulture);
        }
    }
    
    public static string Action_RevokeAllLine {
        get {
            return ResourceManager.GetString("Action_RevokeAllLine", resourceCulture);
        }
    }
    
    public static string Action_RevokeAllMore {
        get {
            return ResourceManager.GetString("Action_RevokeAllMore", resourceCulture);
        }
    }
    
    public static string Action_RevokeAllNothing {
        get {
            return ResourceManager.GetString("Action_RevokeAllNothing", resourceCulture);
        }
    }
    
    public static string Action_RevokeAllPreview {
        get {
            return ResourceManager.GetString("Action_RevokeAllPreview", resourceCulture);
        }
    }
    
    public static string Action_RevokeAllUser {
        get {
            return ResourceManager.GetString("Action_RevokeAllUser", resourceCulture);
        }
    }
    
    public static string Action_RevokeConfirm {
        get {
            return ResourceManager.GetString("Action_RevokeConfirm", resourceCulture);
        }
    }
    
    public static string Action_Revoked {
        get {
            return ResourceManager.GetString("Action_Revoked", resourceCulture);
        }
    }
    
    public static string Action_RevokedAll {
        get {
            return ResourceManager.GetString("Action_RevokedAll", resourceCulture);
        }
    }
    
    public static string Action_ShownOnce {
        get {
            return ResourceManager.GetString("Action_ShownOnce", resourceCulture);
        }
    }
    
    public static string Action_Suspend {
        get {
            return ResourceManager.GetString("Action_Suspend", resourceCulture);
        }
    }
    
    public static string Action_SuspendConfirm {
        get {
            return ResourceManager.GetString("Action_SuspendConfirm", resourceCulture);
        }
    }
    
    public static string Action_Suspended {
        get {
            return ResourceManager.GetString("Action_Suspended", resourceCulture);
        }
    }
    
    public static string Action_Welcome {
        get {
            return ResourceManager.GetString("Action_Welcome", resourceCulture);
        }
    }
    
    public static string Action_WelcomeCleared {
        get {
            return ResourceManager.GetString("Action_WelcomeCleared", resourceCulture);
        }
    }
    
    public static string Action_WelcomeSaved {
        get {
            return ResourceManager.GetString("Action_WelcomeSaved", resourceCulture);
        }
    }
    
    public static string Actions_InstallSection {
        get {
            return ResourceManager.GetString("Actions_InstallSection", resourceCulture);
        }
    }
    
    public static string Actions_Intro {
        get {
            return ResourceManager.GetString("Actions_Intro", resourceCulture);
        }
    }
    
    public static string Actions_NoTarget {
        get {
            return ResourceManager.GetString("Actions_NoTarget", resourceCulture);
        }
    }
    
    public static string Actions_StateSection {
        get {
            return ResourceManager.GetString("Actions_StateSection", resourceCulture);
        }
    }
    
    public static string Actions_WelcomeHint {
        get {
            return ResourceManager.GetString("Actions_WelcomeHint", resourceCulture);
        }
    }
    
    public static string Actions_WelcomeSection {
        get {
            return ResourceManager.GetString("Actions_WelcomeSection", resourceCulture);
        }
    }
    
    public static string AdminError_client_refuse {
        get {
            return ResourceManager.GetString("AdminError_client_refuse", resourceCulture);
        }
    }
    
    public static string AdminError_portee_invalide_400 {
        get {
            return ResourceManager.GetString("AdminError_portee_invalide_400", resourceCulture);
        }
    }
    
    public static string AdminError_portee_invalide_404 {
        get {
            return ResourceManager.GetString("AdminError_portee_invalide_404", resourceCulture);
        }
    }
    
    public static string ApiError_acces_dans_lot {
        get {
            return ResourceManager.GetString("ApiError_acces_dans_lot", resourceCulture);
        }
    }
    
    public static string ApiError_acces_refuse {
        get {
            return ResourceManager.GetString("ApiError_acces_refuse", resourceCulture);
        }
    }
    
    public static string ApiError_acteur_invalide {
        get {
            return ResourceManager.GetString("ApiError_acteur_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_activation_introuvable {
        get {
            return ResourceManager.GetString("ApiError_activation_introuvable", resourceCulture);
        }
    }
    
    public static string ApiError_amf_non_configuree {
        get {
            return ResourceManager.GetString("ApiError_amf_non_configuree", resourceCulture);
        }
    }
    
    public static string ApiError_amf_requise {
        get {
            return ResourceManager.GetString("ApiError_amf_requise", resourceCulture);
        }
    }
    
    public static string ApiError_annuaire_injoignable {
        get {
            return ResourceManager.GetString("ApiError_annuaire_injoignable", resourceCulture);
        }
    }
    
    public static string ApiError_annuaire_non_configure {
        get {
            return ResourceManager.GetString("ApiError_annuaire_non_configure", resourceCulture);
        }
    }
    
    public static string ApiError_appareil_existant {
        get {
            return ResourceManager.GetString("ApiError_appareil_existant", resourceCulture);
        }
    }
    
    public static string ApiError_appareil_invalide {
        get {
            return ResourceManager.GetString("ApiError_appareil_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_certificat_refuse {
        get {
            return ResourceManager.GetString("ApiError_certificat_refuse", resourceCulture);
        }
    }
    
    public static string ApiError_cle_api_invalide {
        get {
            return ResourceManager.GetString("ApiError_cle_api_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_cle_expiree {
        get {
            return ResourceManager.GetString("ApiError_cle_expiree", resourceCulture);
        }
    }
    
    public static string ApiError_client_existant {
        get {
            return ResourceManager.GetString("ApiError_client_existant", resourceCulture);
        }
    }
    
    public static string ApiError_client_incomplet {
        get {
            return ResourceManager.GetString("ApiError_client_incomplet", resourceCulture);
        }
    }
    
    public static string ApiError_client_introuvable {
        get {
            return ResourceManager.GetString("ApiError_client_introuvable", resourceCulture);
        }
    }
    
    public static string ApiError_client_invalide {
        get {
            return ResourceManager.GetString("ApiError_client_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_client_non_permis {
        get {
            return ResourceManager.GetString("ApiError_client_non_permis", resourceCulture);
        }
    }
    
    public static string ApiError_client_refuse {
        get {
            return ResourceManager.GetString("ApiError_client_refuse", resourceCulture);
        }
    }
    
    public static string ApiError_client_revoque {
        get {
            return ResourceManager.GetString("ApiError_client_revoque", resourceCulture);
        }
    }
    
    public static string ApiError_code_deja_utilise {
        get {
            return ResourceManager.GetString("ApiError_code_deja_utilise", resourceCulture);
        }
    }
    
    public static string ApiError_code_expire {
        get {
            return ResourceManager.GetString("ApiError_code_expire", resourceCulture);
        }
    }
    
    public static string ApiError_code_invalide {
        get {
            return ResourceManager.GetString("ApiError_code_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_compte_introuvable {
        get {
            return ResourceManager.GetString("ApiError_compte_introuvable", resourceCulture);
        }
    }
    
    public static string ApiError_compte_invalide {
        get {
            return ResourceManager.GetString("ApiError_compte_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_compte_non_permis {
        get {
            return ResourceManager.GetString("ApiError_compte_non_permis", resourceCulture);
        }
    }
    
    public static string ApiError_config_absente {
        get {
            return ResourceManager.GetString("ApiError_config_absente", resourceCulture);
        }
    }
    
    public static string ApiError_courriel_indisponible {
        get {
            return ResourceManager.GetString("ApiError_courriel_indisponible", resourceCulture);
        }
    }
    
    public static string ApiError_courriel_invalide {
        get {
            return ResourceManager.GetString("ApiError_courriel_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_defi_invalide {
        get {
            return ResourceManager.GetString("ApiError_defi_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_destination_refusee {
        get {
            return ResourceManager.GetString("ApiError_destination_refusee", resourceCulture);
        }
    }
    
    public static string ApiError_droits_invalides {
        get {
            return ResourceManager.GetString("ApiError_droits_invalides", resourceCulture);
        }
    }
    
    public static string ApiError_enrolement_introuvable {
        get {
            return ResourceManager.GetString("ApiError_enrolement_introuvable", resourceCulture);
        }
    }
    
    public static string ApiError_expiration_invalide {
        get {
            return ResourceManager.GetString("ApiError_expiration_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_idempotence_conflit {
        get {
            return ResourceManager.GetString("ApiError_idempotence_conflit", resourceCulture);
        }
    }
    
    public static string ApiError_identifiants_invalides {
        get {
            return ResourceManager.GetString("ApiError_identifiants_invalides", resourceCulture);
        }
    }
    
    public static string ApiError_interdit {
        get {
            return ResourceManager.GetString("ApiError_interdit", resourceCulture);
        }
    }
    
    public static string ApiError_InvalidAnswer {
        get {
            return ResourceManager.GetString("ApiError_InvalidAnswer", resourceCulture);
        }
    }
    
    public static string ApiError_jeton_invalide {
        get {
            return ResourceManager.GetString("ApiError_jeton_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_jeton_renouvellement_invalide {
        get {
            return ResourceManager.GetString("ApiError_jeton_renouvellement_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_Network {
        get {
            return ResourceManager.GetString("ApiError_Network", resourceCulture);
        }
    }
    
    public static string ApiError_nip_expire {
        get {
            return ResourceManager.GetString("ApiError_nip_expire", resourceCulture);
        }
    }
    
    public static string ApiError_nip_invalide {
        get {
            return ResourceManager.GetString("ApiError_nip_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_nip_mal_forme {
        get {
            return ResourceManager.GetString("ApiError_nip_mal_forme", resourceCulture);
        }
    }
    
    public static string ApiError_nip_requis {
        get {
            return ResourceManager.GetString("ApiError_nip_requis", resourceCulture);
        }
    }
    
    public static string ApiError_nom_tunnel_invalide {
        get {
            return ResourceManager.GetString("ApiError_nom_tunnel_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_objectguid_invalide {
        get {
            return ResourceManager.GetString("ApiError_objectguid_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_ou_introuvable {
        get {
            return ResourceManager.GetString("ApiError_ou_introuvable", resourceCulture);
        }
    }
    
    public static string ApiError_pair_introuvable {
        get {
            return ResourceManager.GetString("ApiError_pair_introuvable", resourceCulture);
        }
    }
    
    public static string ApiError_pair_non_revoque {
        get {
            return ResourceManager.GetString("ApiError_pair_non_revoque", resourceCulture);
        }
    }
    
    public static string ApiError_pair_revoque {
        get {
            return ResourceManager.GetString("ApiError_pair_revoque", resourceCulture);
        }
    }
    
    public static string ApiError_pair_suspendu {
        get {
            return ResourceManager.GetString("ApiError_pair_suspendu", resourceCulture);
        }
    }
    
    public static string ApiError_paquet_absent {
        get {
            return ResourceManager.GetString("ApiError_paquet_absent", resourceCulture);
        }
    }
    
    public static string ApiError_pare_feu_indisponible {
        get {
            return ResourceManager.GetString("ApiError_pare_feu_indisponible", resourceCulture);
        }
    }
    
    public static string ApiError_pare_feu_refuse {
        get {
            return ResourceManager.GetString("ApiError_pare_feu_refuse", resourceCulture);
        }
    }
    
    public static string ApiError_plage_chevauche {
        get {
            return ResourceManager.GetString("ApiError_plage_chevauche", resourceCulture);
        }
    }
    
    public static string ApiError_plage_epuisee {
        get {
            return ResourceManager.GetString("ApiError_plage_epuisee", resourceCulture);
        }
    }
    
    public static string ApiError_plage_hors_reserve {
        get {
            return ResourceManager.GetString("ApiError_plage_hors_reserve", resourceCulture);
        }
    }
    
    public static string ApiError_plateforme_autre {
        get {
            return ResourceManager.GetString("ApiError_plateforme_autre", resourceCulture);
        }
    }
    
    public static string ApiError_plateforme_invalide {
        get {
            return ResourceManager.GetString("ApiError_plateforme_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_plateforme_windows {
        get {
            return ResourceManager.GetString("ApiError_plateforme_windows", resourceCulture);
        }
    }
    
    public static string ApiError_portee_invalide {
        get {
            return ResourceManager.GetString("ApiError_portee_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_profil_existant {
        get {
            return ResourceManager.GetString("ApiError_profil_existant", resourceCulture);
        }
    }
    
    public static string ApiError_profil_inconnu {
        get {
            return ResourceManager.GetString("ApiError_profil_inconnu", resourceCulture);
        }
    }
    
    public static string ApiError_profil_introuvable {
        get {
            return ResourceManager.GetString("ApiError_profil_introuvable", resourceCulture);
        }
    }
    
    public static string ApiError_profil_invalide {
        get {
            return ResourceManager.GetString("ApiError_profil_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_profil_protege {
        get {
            return ResourceManager.GetString("ApiError_profil_protege", resourceCulture);
        }
    }
    
    public static string ApiError_profil_refuse {
        get {
            return ResourceManager.GetString("ApiError_profil_refuse", resourceCulture);
        }
    }
    
    public static string ApiError_profil_utilise {
        get {
            return ResourceManager.GetString("ApiError_profil_utilise", resourceCulture);
        }
    }
    
    public static string ApiError_requete_invalide {
        get {
            return ResourceManager.GetString("ApiError_requete_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_role_invalide {
        get {
            return ResourceManager.GetString("ApiError_role_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_SignedOut {
        get {
            return ResourceManager.GetString("ApiError_SignedOut", resourceCulture);
        }
    }
    
    public static string ApiError_source_refusee {
        get {
            return ResourceManager.GetString("ApiError_source_refusee", resourceCulture);
        }
    }
    
    public static string ApiError_source_sujet_invalide {
        get {
            return ResourceManager.GetString("ApiError_source_sujet_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_source_sujet_refusee {
        get {
            return ResourceManager.GetString("ApiError_source_sujet_refusee", resourceCulture);
        }
    }
    
    public static string ApiError_tenant_inconnu {
        get {
            return ResourceManager.GetString("ApiError_tenant_inconnu", resourceCulture);
        }
    }
    
    public static string ApiError_tenant_refuse {
        get {
            return ResourceManager.GetString("ApiError_tenant_refuse", resourceCulture);
        }
    }
    
    public static string ApiError_tenant_requis {
        get {
            return ResourceManager.GetString("ApiError_tenant_requis", resourceCulture);
        }
    }
    
    public static string ApiError_trop_de_tentatives {
        get {
            return ResourceManager.GetString("ApiError_trop_de_tentatives", resourceCulture);
        }
    }
    
    public static string ApiError_Unknown {
        get {
            return ResourceManager.GetString("ApiError_Unknown", resourceCulture);
        }
    }
    
    public static string ApiError_upn_invalide {
        get {
            return ResourceManager.GetString("ApiError_upn_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_url_invalide {
        get {
            return ResourceManager.GetString("ApiError_url_invalide", resourceCulture);
        }
    }
    
    public static string ApiError_usager_inactif {
        get {
            return ResourceManager.GetString("ApiError_usager_inactif", resourceCulture);
        }
    }
    
    public static string ApiError_usager_introuvable {
        get {
            return ResourceManager.GetString("ApiError_usager_introuvable", resourceCulture);
        }
    }
    
    public static string ApiError_usager_sans_upn {
        get {
            return ResourceManager.GetString("ApiError_usager_sans_upn", resourceCulture);
        }
    }
    
    public static string ApiError_vpn_requis {
        get {
            return ResourceManager.GetString("ApiError_vpn_requis", resourceCulture);
        }
    }
    
    public static string ApiError_welcome_invalide {
        get {
            return ResourceManager.GetString("ApiError_welcome_invalide", resourceCulture);
        }
    }
    
    public static string App_AlreadyRunningMessage {
        get {
            return ResourceManager.GetString("App_AlreadyRunningMessage", resourceCulture);
        }
    }
    
    public static string App_AlreadyRunningTitle {
        get {
            return ResourceManager.GetString("App_AlreadyRunningTitle", resourceCulture);
        }
    }
    
    public static string App_FatalMessage {
        get {
            return ResourceManager.GetString("App_FatalMessage", resourceCulture);
        }
    }
    
    public static string App_FatalTitle {
        get {
            return ResourceManager.GetString("App_FatalTitle", resourceCulture);
        }
    }
    
    public static string App_UnexpectedMessage {
        get {
            return ResourceManager.GetString("App_UnexpectedMessage", resourceCulture);
        }
    }
    
    public static string App_UnexpectedTitle {
        get {
            return ResourceManager.GetString("App_UnexpectedTitle", resourceCulture);
        }
    }
    
    public static string Capability_AdminProfile {
        get {
            return ResourceManager.GetString("Capability_AdminProfile", resourceCulture);
        }
    }
    
    public static string Capability_Codes {
        get {
            return ResourceManager.GetString("Capability_Codes", resourceCulture);
        }
    }
    
    public static string Capability_Directory {
        get {
            return ResourceManager.GetString("Capability_Directory", resourceCulture);
        }
    }
    
    public static string Capability_DirectoryTree {
        get {
            return ResourceManager.GetString("Capability_DirectoryTree", resourceCulture);
        }
    }
    
    public static string Capability_Global {
        get {
            return ResourceManager.GetString("Capability_Global", resourceCulture);
        }
    }
    
    public static string Capability_NoTenant {
        get {
            return ResourceManager.GetString("Capability_NoTenant", resourceCulture);
        }
    }
    
    public static string Capability_NotEnrolled {
        get {
            return ResourceManager.GetString("Capability_NotEnrolled", resourceCulture);
        }
    }
    
    public static string Capability_Operator {
        get {
            return ResourceManager.GetString("Capability_Operator", resourceCulture);
        }
    }
    
    public static string Capability_Profiles {
        get {
            return ResourceManager.GetString("Capability_Profiles", resourceCulture);
        }
    }
    
    public static string Capability_Read {
        get {
            return ResourceManager.GetString("Capability_Read", resourceCulture);
        }
    }
    
    public static string Capability_ReadTenant {
        get {
            return ResourceManager.GetString("Capability_ReadTenant", resourceCulture);
        }
    }
    
    public static string Capability_RefusedByServer {
        get {
            return ResourceManager.GetString("Capability_RefusedByServer", resourceCulture);
        }
    }
    
    public static string Capability_Revoke {
        get {
            return ResourceManager.GetString("Capability_Revoke", resourceCulture);
        }
    }
    
    public static string Capability_TunnelName {
        get {
            return ResourceManager.GetString("Capability_TunnelName", resourceCulture);
        }
    }
    
    public static string Capability_Unknown {
        get {
            return ResourceManager.GetString("Capability_Unknown", resourceCulture);
        }
    }
    
    public static string Codes_Account {
        get {
            return ResourceManager.GetString("Codes_Account", resourceCulture);
        }
    }
    
    public static string Codes_AccountMissing {
        get {
            return ResourceManager.GetString("Codes_AccountMissing", resourceCulture);
        }
    }
    
    public static string Codes_AllowAdmin {
        get {
            return ResourceManager.GetString("Codes_AllowAdmin", resourceCulture);
        }
    }
    
    public static string Codes_ApiKeyLabel {
        get {
            return ResourceManager.GetString("Codes_ApiKeyLabel", resourceCulture);
        }
    }
    
    public static string Codes_ApiKeys {
        get {
            return ResourceManager.GetString("Codes_ApiKeys", resourceCulture);
        }
    }
    
    public static string Codes_ApiUrl {
        get {
            return ResourceManager.GetString("Codes_ApiUrl", resourceCulture);
        }
    }
    
    public static string Codes_ApiUrlHint {
        get {
            return ResourceManager.GetString("Codes_ApiUrlHint", resourceCulture);
        }
    }
    
    public static string Codes_Application {
        get {
            return ResourceManager.GetString("Codes_Application", resourceCulture);
        }
    }
    
    public static string Codes_AppSection {
        get {
            return ResourceManager.GetString("Codes_AppSection", resourceCulture);
        }
    }
    
    public static string Codes_CertSha256 {
        get {
            return ResourceManager.GetString("Codes_CertSha256", resourceCulture);
        }
    }
    
    public static string Codes_CodeLabel {
        get {
            return ResourceManager.GetString("Codes_CodeLabel", resourceCulture);
        }
    }
    
    public static string Codes_ColumnDate {
        get {
            return ResourceManager.GetString("Codes_ColumnDate", resourceCulture);
        }
    }
    
    public static string Codes_ColumnDetail {
        get {
            return ResourceManager.GetString("Codes_ColumnDetail", resourceCulture);
        }
    }
    
    public static string Codes_ColumnKeyDetails {
        get {
            return ResourceManager.GetString("Codes_ColumnKeyDetails", resourceCulture);
        }
    }
    
    public static string Codes_ColumnName {
        get {
            return ResourceManager.GetString("Codes_ColumnName", resourceCulture);
        }
    }
    
    public static string Codes_ColumnState {
        get {
            return ResourceManager.GetString("Codes_ColumnState", resourceCulture);
        }
    }
    
    public static string Codes_ConfiguratorSection {
        get {
            return ResourceManager.GetString("Codes_ConfiguratorSection", resourceCulture);
        }
    }
    
    public static string Codes_CreateKey {
        get {
            return ResourceManager.GetString("Codes_CreateKey", resourceCulture);
        }
    }
    
    public static string Codes_Email {
        get {
            return ResourceManager.GetString("Codes_Email", resourceCulture);
        }
    }
    
    public static string Codes_EmailInvalid {
        get {
            return ResourceManager.GetString("Codes_EmailInvalid", resourceCulture);
        }
    }
    
    public static string Codes_ExpiresHours {
        get {
            return ResourceManager.GetString("Codes_ExpiresHours", resourceCulture);
        }
    }
    
    public static string Codes_GlobalSection {
        get {
            return ResourceManager.GetString("Codes_GlobalSection", resourceCulture);
        }
    }
    
    public static string Codes_GraceHours {
        get {
            return ResourceManager.GetString("Codes_GraceHours", resourceCulture);
        }
    }
    
    public static string Codes_HoursInvalid {
        get {
            return ResourceManager.GetString("Codes_HoursInvalid", resourceCulture);
        }
    }
    
    public static string Codes_Intro {
        get {
            return ResourceManager.GetString("Codes_Intro", resourceCulture);
        }
    }
    
    public static string Codes_Issue {
        get {
            return ResourceManager.GetString("Codes_Issue", resourceCulture);
        }
    }
    
    public static string Codes_Issued {
        get {
            return ResourceManager.GetString("Codes_Issued", resourceCulture);
        }
    }
    
    public static string Codes_KeyActive {
        get {
            return ResourceManager.GetString("Codes_KeyActive", resourceCulture);
        }
    }
    
    public static string Codes_KeyAdminAllowed {
        get {
            return ResourceManager.GetString("Codes_KeyAdminAllowed", resourceCulture);
        }
    }
    
    public static string Codes_KeyName {
        get {
            return ResourceManager.GetString("Codes_KeyName", resourceCulture);
        }
    }
    
    public static string Codes_KeyOverlap {
        get {
            return ResourceManager.GetString("Codes_KeyOverlap", resourceCulture);
        }
    }
    
    public static string Codes_KeyPublication {
        get {
            return ResourceManager.GetString("Codes_KeyPublication", resourceCulture);
        }
    }
    
    public static string Codes_NewCode {
        get {
            return ResourceManager.GetString("Codes_NewCode", resourceCulture);
        }
    }
    
    public static string Codes_Rebind {
        get {
            return ResourceManager.GetString("Codes_Rebind", resourceCulture);
        }
    }
    
    public static string Codes_Revoke {
        get {
            return ResourceManager.GetString("Codes_Revoke", resourceCulture);
        }
    }
    
    public static string Codes_RevokeConfirm {
        get {
            return ResourceManager.GetString("Codes_RevokeConfirm", resourceCulture);
        }
    }
    
    public static string Codes_Revoked {
        get {
            return ResourceManager.GetString("Codes_Revoked", resourceCulture);
        }
    }
    
    public static string Codes_Role {
        get {
            return ResourceManager.GetString("Codes_Role", resourceCulture);
        }
    }
    
    public static string Codes_RolesLimited {
        get {
            return ResourceManager.GetString("Codes_RolesLimited", resourceCulture);
        }
    }
    
    public static string Codes_Rotate {
        get {
            return ResourceManager.GetString("Codes_Rotate", resourceCulture);
        }
    }
    
    public static string Codes_Sources {
        get {
            return ResourceManager.GetString("Codes_Sources", resourceCulture);
        }
    }
    
    public static string Codes_State_en_attente {
        get {
            return ResourceManager.GetString("Codes_State_en_attente", resourceCulture);
        }
    }
    
    public static string Codes_State_expire {
        get {
            return ResourceManager.GetString("Codes_State_expire", resourceCulture);
        }
    }
    
    public static string Codes_State_reclame {
        get {
            return ResourceManager.GetString("Codes_State_reclame", resourceCulture);
        }
    }
    
    public static string Codes_State_remis {
        get {
            return ResourceManager.GetString("Codes_State_remis", resourceCulture);
        }
    }
    
    public static string Codes_State_revoque {
        get {
            return ResourceManager.GetString("Codes_State_revoque", resourceCulture);
        }
    }
    
    public static string Codes_State_utilise {
        get {
            return ResourceManager.GetString("Codes_State_utilise", resourceCulture);
        }
    }
    
    public static string Codes_SubjectAd {
        get {
            return ResourceManager.GetString("Codes_SubjectAd", resourceCulture);
        }
    }
    
    public static string Codes_SubjectMissing {
        get {
            return ResourceManager.GetString("Codes_SubjectMissing", resourceCulture);
        }
    }
    
    public static string Codes_SubjectTorrotia {
        get {
            return ResourceManager.GetString("Codes_SubjectTorrotia", resourceCulture);
        }
    }
    
    public static string Codes_Tenant {
        get {
            return ResourceManager.GetString("Codes_Tenant", resourceCulture);
        }
    }
    
    public static string Codes_TenantAdminAccount {
        get {
            return ResourceManager.GetString("Codes_TenantAdminAccount", resourceCulture);
        }
    }
    
    public static string Codes_TenantAdmins {
        get {
            return ResourceManager.GetString("Codes_TenantAdmins", resourceCulture);
        }
    }
    
    public static string Codes_TenantAdminSave {
        get {
            return ResourceManager.GetString("Codes_TenantAdminSave", resourceCulture);
        }
    }
    
    public static string Codes_TenantAdminSaved {
        get {
            return ResourceManager.GetString("Codes_TenantAdminSaved", resourceCulture);
        }
    }
    
    public static string Codes_TenantAdminTenants {
        get {
            return ResourceManager.GetString("Codes_TenantAdminTenants", resourceCulture);
        }
    }
    
    public static string Codes_TenantInvalid {
        get {
            return ResourceManager.GetString("Codes_TenantInvalid", resourceCulture);
        }
    }
    
    public static string Codes_TenantNotYours {
        get {
            return ResourceManager.GetString("Codes_TenantNotYours", resourceCulture);
        }
    }
    
    public static string Common_AMoment {
        get {
            return ResourceManager.GetString("Common_AMoment", resourceCulture);
        }
    }
    
    public static string Common_Browse {
        get {
            return ResourceManager.GetString("Common_Browse", resourceCulture);
        }
    }
    
    public static string Common_BulletLine {
        get {
            return ResourceManager.GetString("Common_BulletLine", resourceCulture);
        }
    }
    
    public static string Common_Cancel {
        get {
            return ResourceManager.GetString("Common_Cancel", resourceCulture);
        }
    }
    
    public static string Common_Copy {
        get {
            return ResourceManager.GetString("Common_Copy", resourceCulture);
        }
    }
    
    public static string Common_ListSeparator {
        get {
            return ResourceManager.GetString("Common_ListSeparator", resourceCulture);
        }
    }
    
    public static string Common_ListTruncated {
        get {
            return ResourceManager.GetString("Common_ListTruncated", resourceCulture);
        }
    }
    
    public static string Common_Minutes {
        get {
            return ResourceManager.GetString("Common_Minutes", resourceCulture);
        }
    }
    
    public static string Common_No {
        get {
            return ResourceManager.GetString("Common_No", resourceCulture);
        }
    }
    
    public static string Common_NoValue {
        get {
            return ResourceManager.GetString("Common_NoValue", resourceCulture);
        }
    }
    
    public static string Common_Ok {
        get {
            return ResourceManager.GetString("Common_Ok", resourceCulture);
        }
    }
    
    public static string Common_Seconds {
        get {
            return ResourceManager.GetString("Common_Seconds", resourceCulture);
        }
    }
    
    public static string Common_TwoSentences {
        get {
            return ResourceManager.GetString("Common_TwoSentences", resourceCulture);
        }
    }
    
    public static string Common_Unknown {
        get {
            return ResourceManager.GetString("Common_Unknown", resourceCulture);
        }
    }
    
    public static string Common_Working {
        get {
            return ResourceManager.GetString("Common_Working", resourceCulture);
        }
    }
    
    public static string Common_Yes {
        get {
            return ResourceManager.GetString("Common_Yes", resourceCulture);
        }
    }
    
    public static string Connection_ErrorTitle {
        get {
            return ResourceManager.GetString("Connection_ErrorTitle", resourceCulture);
        }
    }
    
    public static string Connection_NotConfigured {
        get {
            return ResourceManager.GetString("Connection_NotConfigured", resourceCulture);
        }
    }
    
    public static string Connection_Title {
        get {
            return ResourceManager.GetString("Connection_Title", resourceCulture);
        }
    }
    
    public static string Directory_Choose {
        get {
            return ResourceManager.GetString("Directory_Choose", resourceCulture);
        }
    }
    
    public static string Directory_ColumnDepartment {
        get {
            return ResourceManager.GetString("Directory_ColumnDepartment", resourceCulture);
        }
    }
    
    public static string Directory_ColumnExisting {
        get {
            return ResourceManager.GetString("Directory_ColumnExisting", resourceCulture);
        }
    }
    
    public static string Directory_ColumnLogin {
        get {
            return ResourceManager.GetString("Directory_ColumnLogin", resourceCulture);
        }
    }
    
    public static string Directory_ColumnName {
        get {
            return ResourceManager.GetString("Directory_ColumnName", resourceCulture);
        }
    }
    
    public static string Directory_ColumnState {
        get {
            return ResourceManager.GetString("Directory_ColumnState", resourceCulture);
        }
    }
    
    public static string Directory_ColumnUpn {
        get {
            return ResourceManager.GetString("Directory_ColumnUpn", resourceCulture);
        }
    }
    
    public static string Directory_ExistingMessage {
        get {
            return ResourceManager.GetString("Directory_ExistingMessage", resourceCulture);
        }
    }
    
    public static string Directory_ExistingTitle {
        get {
            return ResourceManager.GetString("Directory_ExistingTitle", resourceCulture);
        }
    }
    
    public static string Directory_Intro {
        get {
            return ResourceManager.GetString("Directory_Intro", resourceCulture);
        }
    }
    
    public static string Directory_ListLabel {
        get {
            return ResourceManager.GetString("Directory_ListLabel", resourceCulture);
        }
    }
    
    public static string Directory_Loading {
        get {
            return ResourceManager.GetString("Directory_Loading", resourceCulture);
        }
    }
    
    public static string Directory_NoResult {
        get {
            return ResourceManager.GetString("Directory_NoResult", resourceCulture);
        }
    }
    
    public static string Directory_NoValue {
        get {
            return ResourceManager.GetString("Directory_NoValue", resourceCulture);
        }
    }
    
    public static string Directory_QueryCharacter {
        get {
            return ResourceManager.GetString("Directory_QueryCharacter", resourceCulture);
        }
    }
    
    public static string Directory_QueryTooLong {
        get {
            return ResourceManager.GetString("Directory_QueryTooLong", resourceCulture);
        }
    }
    
    public static string Directory_QueryTooManyWords {
        get {
            return ResourceManager.GetString("Directory_QueryTooManyWords", resourceCulture);
        }
    }
    
    public static string Directory_QueryTooShort {
        get {
            return ResourceManager.GetString("Directory_QueryTooShort", resourceCulture);
        }
    }
    
    public static string Directory_ReasonDisabled {
        get {
            return ResourceManager.GetString("Directory_ReasonDisabled", resourceCulture);
        }
    }
    
    public static string Directory_ReasonNoUpn {
        get {
            return ResourceManager.GetString("Directory_ReasonNoUpn", resourceCulture);
        }
    }
    
    public static string Directory_ReasonUpnRefused {
        get {
            return ResourceManager.GetString("Directory_ReasonUpnRefused", resourceCulture);
        }
    }
    
    public static string Directory_ResultCount {
        get {
            return ResourceManager.GetString("Directory_ResultCount", resourceCulture);
        }
    }
    
    public static string Directory_Retry {
        get {
            return ResourceManager.GetString("Directory_Retry", resourceCulture);
        }
    }
    
    public static string Directory_RowName {
        get {
            return ResourceManager.GetString("Directory_RowName", resourceCulture);
        }
    }
    
    public static string Directory_Search {
        get {
            return ResourceManager.GetString("Directory_Search", resourceCulture);
        }
    }
    
    public static string Directory_SearchButton {
        get {
            return ResourceManager.GetString("Directory_SearchButton", resourceCulture);
        }
    }
    
    public static string Directory_SearchHint {
        get {
            return ResourceManager.GetString("Directory_SearchHint", resourceCulture);
        }
    }
    
    public static string Directory_StateDisabled {
        get {
            return ResourceManager.GetString("Directory_StateDisabled", resourceCulture);
        }
    }
    
    public static string Directory_StateEnabled {
        get {
            return ResourceManager.GetString("Directory_StateEnabled", resourceCulture);
        }
    }
    
    public static string Directory_Title {
        get {
            return ResourceManager.GetString("Directory_Title", resourceCulture);
        }
    }
    
    public static string Directory_TreeEmpty {
        get {
            return ResourceManager.GetString("Directory_TreeEmpty", resourceCulture);
        }
    }
    
    public static string Directory_TreeIntro {
        get {
            return ResourceManager.GetString("Directory_TreeIntro", resourceCulture);
        }
    }
    
    public static string Directory_TreeLabel {
        get {
            return ResourceManager.GetString("Directory_TreeLabel", resourceCulture);
        }
    }
    
    public static string Directory_TreeLoading {
        get {
            return ResourceManager.GetString("Directory_TreeLoading", resourceCulture);
        }
    }
    
    public static string Directory_TreeNodeName {
        get {
            return ResourceManager.GetString("Directory_TreeNodeName", resourceCulture);
        }
    }
    
    public static string Directory_Truncated {
        get {
            return ResourceManager.GetString("Directory_Truncated", resourceCulture);
        }
    }
    
    public static string Directory_UnitGone {
        get {
            return ResourceManager.GetString("Directory_UnitGone", resourceCulture);
        }
    }
    
    public static string Directory_UnitNoResult {
        get {
            return ResourceManager.GetString("Directory_UnitNoResult", resourceCulture);
        }
    }
    
    public static string Directory_UnitResultCount {
        get {
            return ResourceManager.GetString("Directory_UnitResultCount", resourceCulture);
        }
    }
    
    public static string Directory_UnitTruncated {
        get {
            return ResourceManager.GetString("Directory_UnitTruncated", resourceCulture);
        }
    }
    
    public static string Enroll_ApiAddressRefused {
        get {
            return ResourceManager.GetString("Enroll_ApiAddressRefused", resourceCulture);
        }
    }
    
    public static string Enroll_Back {
        get {
            return ResourceManager.GetString("Enroll_Back", resourceCulture);
        }
    }
    
    public static string Enroll_CertificateMismatch {
        get {
            return ResourceManager.GetString("Enroll_CertificateMismatch", resourceCulture);
        }
    }
    
    public static string Enroll_CodeFromInstaller {
        get {
            return ResourceManager.GetString("Enroll_CodeFromInstaller", resourceCulture);
        }
    }
    
    public static string Enroll_CodeIncomplete {
        get {
            return ResourceManager.GetString("Enroll_CodeIncomplete", resourceCulture);
        }
    }
    
    public static string Enroll_CodeInvalidCharacter {
        get {
            return ResourceManager.GetString("Enroll_CodeInvalidCharacter", resourceCulture);
        }
    }
    
    public static string Enroll_CodeLabel {
        get {
            return ResourceManager.GetString("Enroll_CodeLabel", resourceCulture);
        }
    }
    
    public static string Enroll_CodeTooLong {
        get {
            return ResourceManager.GetString("Enroll_CodeTooLong", resourceCulture);
        }
    }
    
    public static string Enroll_CodeValid {
        get {
            return ResourceManager.GetString("Enroll_CodeValid", resourceCulture);
        }
    }
    
    public static string Enroll_CodeWrongProduct {
        get {
            return ResourceManager.GetString("Enroll_CodeWrongProduct", resourceCulture);
        }
    }
    
    public static string Enroll_ConfigurationInvalid {
        get {
            return ResourceManager.GetString("Enroll_ConfigurationInvalid", resourceCulture);
        }
    }
    
    public static string Enroll_Confirm {
        get {
            return ResourceManager.GetString("Enroll_Confirm", resourceCulture);
        }
    }
    
    public static string Enroll_Continue {
        get {
            return ResourceManager.GetString("Enroll_Continue", resourceCulture);
        }
    }
    
    public static string Enroll_Intro {
        get {
            return ResourceManager.GetString("Enroll_Intro", resourceCulture);
        }
    }
    
    public static string Enroll_PinAttemptsLeft {
        get {
            return ResourceManager.GetString("Enroll_PinAttemptsLeft", resourceCulture);
        }
    }
    
    public static string Enroll_PinLabel {
        get {
            return ResourceManager.GetString("Enroll_PinLabel", resourceCulture);
        }
    }
    
    public static string Enroll_PinSent {
        get {
            return ResourceManager.GetString("Enroll_PinSent", resourceCulture);
        }
    }
    
    public static string Enroll_Protect {
        get {
            return ResourceManager.GetString("Enroll_Protect", resourceCulture);
        }
    }
    
    public static string Enroll_ProtectIntro {
        get {
            return ResourceManager.GetString("Enroll_ProtectIntro", resourceCulture);
        }
    }
    
    public static string Enroll_ProtectTitle {
        get {
            return ResourceManager.GetString("Enroll_ProtectTitle", resourceCulture);
        }
    }
    
    public static string Enroll_Resend {
        get {
            return ResourceManager.GetString("Enroll_Resend", resourceCulture);
        }
    }
    
    public static string Enroll_ResendIn {
        get {
            return ResourceManager.GetString("Enroll_ResendIn", resourceCulture);
        }
    }
    
    public static string Enroll_SaveFailed {
        get {
            return ResourceManager.GetString("Enroll_SaveFailed", resourceCulture);
        }
    }
    
    public static string Enroll_Success {
        get {
            return ResourceManager.GetString("Enroll_Success", resourceCulture);
        }
    }
    
    public static string Enroll_Title {
        get {
            return ResourceManager.GetString("Enroll_Title", resourceCulture);
        }
    }
    
    public static string Enroll_VersionUnsupported {
        get {
            return ResourceManager.GetString("Enroll_VersionUnsupported", resourceCulture);
        }
    }
    
    public static string InstallRights_CurrentHint {
        get {
            return ResourceManager.GetString("InstallRights_CurrentHint", resourceCulture);
        }
    }
    
    public static string InstallRights_Hint {
        get {
            return ResourceManager.GetString("InstallRights_Hint", resourceCulture);
        }
    }
    
    public static string InstallRights_KeepTunnels {
        get {
            return ResourceManager.GetString("InstallRights_KeepTunnels", resourceCulture);
        }
    }
    
    public static string InstallRights_OwnTunnels {
        get {
            return ResourceManager.GetString("InstallRights_OwnTunnels", resourceCulture);
        }
    }
    
    public static string InstallRights_Title {
        get {
            return ResourceManager.GetString("InstallRights_Title", resourceCulture);
        }
    }
    
    public static string Legacy_Purged {
        get {
            return ResourceManager.GetString("Legacy_Purged", resourceCulture);
        }
    }
    
    public static string List_ActionEdit {
        get {
            return ResourceManager.GetString("List_ActionEdit", resourceCulture);
        }
    }
    
    public static string List_ActionOpen {
        get {
            return ResourceManager.GetString("List_ActionOpen", resourceCulture);
        }
    }
    
    public static string List_ActionRemoveFromList {
        get {
            return ResourceManager.GetString("List_ActionRemoveFromList", resourceCulture);
        }
    }
    
    public static string List_ActionView {
        get {
            return ResourceManager.GetString("List_ActionView", resourceCulture);
        }
    }
    
    public static string List_ColumnActions {
        get {
            return ResourceManager.GetString("List_ColumnActions", resourceCulture);
        }
    }
    
    public static string List_FilterAll {
        get {
            return ResourceManager.GetString("List_FilterAll", resourceCulture);
        }
    }
    
    public static string List_FilterAllFeminine {
        get {
            return ResourceManager.GetString("List_FilterAllFeminine", resourceCulture);
        }
    }
    
    public static string List_FilterCount {
        get {
            return ResourceManager.GetString("List_FilterCount", resourceCulture);
        }
    }
    
    public static string List_FilterEmptyHint {
        get {
            return ResourceManager.GetString("List_FilterEmptyHint", resourceCulture);
        }
    }
    
    public static string List_FilterEmptyTitle {
        get {
            return ResourceManager.GetString("List_FilterEmptyTitle", resourceCulture);
        }
    }
    
    public static string List_FiltersLabel {
        get {
            return ResourceManager.GetString("List_FiltersLabel", resourceCulture);
        }
    }
    
    public static string List_FilterToFix {
        get {
            return ResourceManager.GetString("List_FilterToFix", resourceCulture);
        }
    }
    
    public static string List_ShowAll {
        get {
            return ResourceManager.GetString("List_ShowAll", resourceCulture);
        }
    }
    
    public static string List_SummaryLabel {
        get {
            return ResourceManager.GetString("List_SummaryLabel", resourceCulture);
        }
    }
    
    public static string List_ViewCards {
        get {
            return ResourceManager.GetString("List_ViewCards", resourceCulture);
        }
    }
    
    public static string List_ViewMode {
        get {
            return ResourceManager.GetString("List_ViewMode", resourceCulture);
        }
    }
    
    public static string List_ViewTable {
        get {
            return ResourceManager.GetString("List_ViewTable", resourceCulture);
        }
    }
    
    public static string Lock_ModeLabel {
        get {
            return ResourceManager.GetString("Lock_ModeLabel", resourceCulture);
        }
    }
    
    public static string Lock_ModeNone {
        get {
            return ResourceManager.GetString("Lock_ModeNone", resourceCulture);
        }
    }
    
    public static string Lock_ModePassword {
        get {
            return ResourceManager.GetString("Lock_ModePassword", resourceCulture);
        }
    }
    
    public static string Lock_ModePasswordPin {
        get {
            return ResourceManager.GetString("Lock_ModePasswordPin", resourceCulture);
        }
    }
    
    public static string Lock_ModePin {
        get {
            return ResourceManager.GetString("Lock_ModePin", resourceCulture);
        }
    }
    
    public static string Lock_PasswordConfirmLabel {
        get {
            return ResourceManager.GetString("Lock_PasswordConfirmLabel", resourceCulture);
        }
    }
    
    public static string Lock_PasswordLabel {
        get {
            return ResourceManager.GetString("Lock_PasswordLabel", resourceCulture);
        }
    }
    
    public static string Lock_PasswordMismatch {
        get {
            return ResourceManager.GetString("Lock_PasswordMismatch", resourceCulture);
        }
    }
    
    public static string Lock_PasswordTooShort {
        get {
            return ResourceManager.GetString("Lock_PasswordTooShort", resourceCulture);
        }
    }
    
    public static string Lock_PinLabel {
        get {
            return ResourceManager.GetString("Lock_PinLabel", resourceCulture);
        }
    }
    
    public static string Lock_PinTooShort {
        get {
            return ResourceManager.GetString("Lock_PinTooShort", resourceCulture);
        }
    }
    
    public static string Lock_WeakModeWarning {
        get {
            return ResourceManager.GetString("Lock_WeakModeWarning", resourceCulture);
        }
    }
    
    public static string Nav_Access {
        get {
            return ResourceManager.GetString("Nav_Access", resourceCulture);
        }
    }
    
    public static string Nav_Actions {
        get {
            return ResourceManager.GetString("Nav_Actions", resourceCulture);
        }
    }
    
    public static string Nav_BadgeLabel {
        get {
            return ResourceManager.GetString("Nav_BadgeLabel", resourceCulture);
        }
    }
    
    public static string Nav_Codes {
        get {
            return ResourceManager.GetString("Nav_Codes", resourceCulture);
        }
    }
    
    public static string Nav_Connection {
        get {
            return ResourceManager.GetString("Nav_Connection", resourceCulture);
        }
    }
    
    public static string Nav_NewAccess {
        get {
            return ResourceManager.GetString("Nav_NewAccess", resourceCulture);
        }
    }
    
    public static string Nav_Profiles {
        get {
            return ResourceManager.GetString("Nav_Profiles", resourceCulture);
        }
    }
    
    public static string Nav_Settings {
        get {
            return ResourceManager.GetString("Nav_Settings", resourceCulture);
        }
    }
    
    public static string Nav_TunnelName {
        get {
            return ResourceManager.GetString("Nav_TunnelName", resourceCulture);
        }
    }
    
    public static string NewAccess_ChooseFromDirectory {
        get {
            return ResourceManager.GetString("NewAccess_ChooseFromDirectory", resourceCulture);
        }
    }
    
    public static string NewAccess_ChooseFromDirectoryHelp {
        get {
            return ResourceManager.GetString("NewAccess_ChooseFromDirectoryHelp", resourceCulture);
        }
    }
    
    public static string NewAccess_Create {
        get {
            return ResourceManager.GetString("NewAccess_Create", resourceCulture);
        }
    }
    
    public static string NewAccess_Created {
        get {
            return ResourceManager.GetString("NewAccess_Created", resourceCulture);
        }
    }
    
    public static string NewAccess_Device {
        get {
            return ResourceManager.GetString("NewAccess_Device", resourceCulture);
        }
    }
    
    public static string NewAccess_DeviceInvalid {
        get {
            return ResourceManager.GetString("NewAccess_DeviceInvalid", resourceCulture);
        }
    }
    
    public static string NewAccess_DirectoryChosen {
        get {
            return ResourceManager.GetString("NewAccess_DirectoryChosen", resourceCulture);
        }
    }
    
    public static string NewAccess_DirectoryNotConfigured {
        get {
            return ResourceManager.GetString("NewAccess_DirectoryNotConfigured", resourceCulture);
        }
    }
    
    public static string NewAccess_Expires {
        get {
            return ResourceManager.GetString("NewAccess_Expires", resourceCulture);
        }
    }
    
    public static string NewAccess_ExpiryInvalid {
        get {
            return ResourceManager.GetString("NewAccess_ExpiryInvalid", resourceCulture);
        }
    }
    
    public static string NewAccess_GuidInvalid {
        get {
            return ResourceManager.GetString("NewAccess_GuidInvalid", resourceCulture);
        }
    }
    
    public static string NewAccess_Intro {
        get {
            return ResourceManager.GetString("NewAccess_Intro", resourceCulture);
        }
    }
    
    public static string NewAccess_NoExpiry {
        get {
            return ResourceManager.GetString("NewAccess_NoExpiry", resourceCulture);
        }
    }
    
    public static string NewAccess_NotCreated {
        get {
            return ResourceManager.GetString("NewAccess_NotCreated", resourceCulture);
        }
    }
    
    public static string NewAccess_ObjectGuid {
        get {
            return ResourceManager.GetString("NewAccess_ObjectGuid", resourceCulture);
        }
    }
    
    public static string NewAccess_Platform {
        get {
            return ResourceManager.GetString("NewAccess_Platform", resourceCulture);
        }
    }
    
    public static string NewAccess_Profile {
        get {
            return ResourceManager.GetString("NewAccess_Profile", resourceCulture);
        }
    }
    
    public static string NewAccess_ProfileMissing {
        get {
            return ResourceManager.GetString("NewAccess_ProfileMissing", resourceCulture);
        }
    }
    
    public static string NewAccess_Source {
        get {
            return ResourceManager.GetString("NewAccess_Source", resourceCulture);
        }
    }
    
    public static string NewAccess_SubjectId {
        get {
            return ResourceManager.GetString("NewAccess_SubjectId", resourceCulture);
        }
    }
    
    public static string NewAccess_SubjectInvalid {
        get {
            return ResourceManager.GetString("NewAccess_SubjectInvalid", resourceCulture);
        }
    }
    
    public static string NewAccess_Upn {
        get {
            return ResourceManager.GetString("NewAccess_Upn", resourceCulture);
        }
    }
    
    public static string NewAccess_UpnInvalid {
        get {
            return ResourceManager.GetString("NewAccess_UpnInvalid", resourceCulture);
        }
    }
    
    public static string NewAccess_Welcome {
        get {
            return ResourceManager.GetString("NewAccess_Welcome", resourceCulture);
        }
    }
    
    public static string Operation_Add {
        get {
            return ResourceManager.GetString("Operation_Add", resourceCulture);
        }
    }
    
    public static string Operation_Connect {
        get {
            return ResourceManager.GetString("Operation_Connect", resourceCulture);
        }
    }
    
    public static string Operation_Delete {
        get {
            return ResourceManager.GetString("Operation_Delete", resourceCulture);
        }
    }
    
    public static string Operation_Diagnostics {
        get {
            return ResourceManager.GetString("Operation_Diagnostics", resourceCulture);
        }
    }
    
    public static string Operation_Disconnect {
        get {
            return ResourceManager.GetString("Operation_Disconnect", resourceCulture);
        }
    }
    
    public static string Operation_Edit {
        get {
            return ResourceManager.GetString("Operation_Edit", resourceCulture);
        }
    }
    
    public static string Operation_Import {
        get {
            return ResourceManager.GetString("Operation_Import", resourceCulture);
        }
    }
    
    public static string Operation_ProfileUpdate {
        get {
            return ResourceManager.GetString("Operation_ProfileUpdate", resourceCulture);
        }
    }
    
    public static string Operation_ViewDetails {
        get {
            return ResourceManager.GetString("Operation_ViewDetails", resourceCulture);
        }
    }
    
    public static string Password_Confirm {
        get {
            return ResourceManager.GetString("Password_Confirm", resourceCulture);
        }
    }
    
    public static string Password_Label {
        get {
            return ResourceManager.GetString("Password_Label", resourceCulture);
        }
    }
    
    public static string Profile_ApiAllowed {
        get {
            return ResourceManager.GetString("Profile_ApiAllowed", resourceCulture);
        }
    }
    
    public static string Profile_Create {
        get {
            return ResourceManager.GetString("Profile_Create", resourceCulture);
        }
    }
    
    public static string Profile_Delete {
        get {
            return ResourceManager.GetString("Profile_Delete", resourceCulture);
        }
    }
    
    public static string Profile_DeleteConfirm {
        get {
            return ResourceManager.GetString("Profile_DeleteConfirm", resourceCulture);
        }
    }
    
    public static string Profile_Deleted {
        get {
            return ResourceManager.GetString("Profile_Deleted", resourceCulture);
        }
    }
    
    public static string Profile_DestinationLabel {
        get {
            return ResourceManager.GetString("Profile_DestinationLabel", resourceCulture);
        }
    }
    
    public static string Profile_Destinations {
        get {
            return ResourceManager.GetString("Profile_Destinations", resourceCulture);
        }
    }
    
    public static string Profile_EditTitle {
        get {
            return ResourceManager.GetString("Profile_EditTitle", resourceCulture);
        }
    }
    
    public static string Profile_First {
        get {
            return ResourceManager.GetString("Profile_First", resourceCulture);
        }
    }
    
    public static string Profile_Kind {
        get {
            return ResourceManager.GetString("Profile_Kind", resourceCulture);
        }
    }
    
    public static string Profile_Last {
        get {
            return ResourceManager.GetString("Profile_Last", resourceCulture);
        }
    }
    
    public static string Profile_Name {
        get {
            return ResourceManager.GetString("Profile_Name", resourceCulture);
        }
    }
    
    public static string Profile_NameInvalid {
        get {
            return ResourceManager.GetString("Profile_NameInvalid", resourceCulture);
        }
    }
    
    public static string Profile_Range {
        get {
            return ResourceManager.GetString("Profile_Range", resourceCulture);
        }
    }
    
    public static string Profile_RangeInvalid {
        get {
            return ResourceManager.GetString("Profile_RangeInvalid", resourceCulture);
        }
    }
    
    public static string Profile_RangeText {
        get {
            return ResourceManager.GetString("Profile_RangeText", resourceCulture);
        }
    }
    
    public static string Profile_Save {
        get {
            return ResourceManager.GetString("Profile_Save", resourceCulture);
        }
    }
    
    public static string Profile_Saved {
        get {
            return ResourceManager.GetString("Profile_Saved", resourceCulture);
        }
    }
    
    public static string Profile_System {
        get {
            return ResourceManager.GetString("Profile_System", resourceCulture);
        }
    }
    
    public static string Profile_SystemReadOnly {
        get {
            return ResourceManager.GetString("Profile_SystemReadOnly", resourceCulture);
        }
    }
    
    public static string Profile_Tenant {
        get {
            return ResourceManager.GetString("Profile_Tenant", resourceCulture);
        }
    }
    
    public static string Profiles_Intro {
        get {
            return ResourceManager.GetString("Profiles_Intro", resourceCulture);
        }
    }
    
    public static string Profiles_ListLabel {
        get {
            return ResourceManager.GetString("Profiles_ListLabel", resourceCulture);
        }
    }
    
    public static string Secret_Copied {
        get {
            return ResourceManager.GetString("Secret_Copied", resourceCulture);
        }
    }
    
    public static string Secret_Hide {
        get {
            return ResourceManager.GetString("Secret_Hide", resourceCulture);
        }
    }
    
    public static string Secret_Mask {
        get {
            return ResourceManager.GetString("Secret_Mask", resourceCulture);
        }
    }
    
    public static string Secret_None {
        get {
            return ResourceManager.GetString("Secret_None", resourceCulture);
        }
    }
    
    public static string Secret_Show {
        get {
            return ResourceManager.GetString("Secret_Show", resourceCulture);
        }
    }
    
    public static string Settings_Account {
        get {
            return ResourceManager.GetString("Settings_Account", resourceCulture);
        }
    }
    
    public static string Settings_AccountSection {
        get {
            return ResourceManager.GetString("Settings_AccountSection", resourceCulture);
        }
    }
    
    public static string Settings_ApiHost {
        get {
            return ResourceManager.GetString("Settings_ApiHost", resourceCulture);
        }
    }
    
    public static string Settings_ApiVersion {
        get {
            return ResourceManager.GetString("Settings_ApiVersion", resourceCulture);
        }
    }
    
    public static string Settings_AppearanceSection {
        get {
            return ResourceManager.GetString("Settings_AppearanceSection", resourceCulture);
        }
    }
    
    public static string Settings_CertificateFingerprint {
        get {
            return ResourceManager.GetString("Settings_CertificateFingerprint", resourceCulture);
        }
    }
    
    public static string Settings_ChangeMode {
        get {
            return ResourceManager.GetString("Settings_ChangeMode", resourceCulture);
        }
    }
    
    public static string Settings_ChangeModeLocked {
        get {
            return ResourceManager.GetString("Settings_ChangeModeLocked", resourceCulture);
        }
    }
    
    public static string Settings_Forget {
        get {
            return ResourceManager.GetString("Settings_Forget", resourceCulture);
        }
    }
    
    public static string Settings_ForgetConfirm {
        get {
            return ResourceManager.GetString("Settings_ForgetConfirm", resourceCulture);
        }
    }
    
    public static string Settings_Forgotten {
        get {
            return ResourceManager.GetString("Settings_Forgotten", resourceCulture);
        }
    }
    
    public static string Settings_Language {
        get {
            return ResourceManager.GetString("Settings_Language", resourceCulture);
        }
    }
    
    public static string Settings_LanguageHint {
        get {
            return ResourceManager.GetString("Settings_LanguageHint", resourceCulture);
        }
    }
    
    public static string Settings_LockMode {
        get {
            return ResourceManager.GetString("Settings_LockMode", resourceCulture);
        }
    }
    
    public static string Settings_LockNote {
        get {
            return ResourceManager.GetString("Settings_LockNote", resourceCulture);
        }
    }
    
    public static string Settings_LockSection {
        get {
            return ResourceManager.GetString("Settings_LockSection", resourceCulture);
        }
    }
    
    public static string Settings_ModeChanged {
        get {
            return ResourceManager.GetString("Settings_ModeChanged", resourceCulture);
        }
    }
    
    public static string Settings_Role {
        get {
            return ResourceManager.GetString("Settings_Role", resourceCulture);
        }
    }
    
    public static string Settings_Scope {
        get {
            return ResourceManager.GetString("Settings_Scope", resourceCulture);
        }
    }
    
    public static string Settings_ScopeGlobal {
        get {
            return ResourceManager.GetString("Settings_ScopeGlobal", resourceCulture);
        }
    }
    
    public static string Settings_ScopeTenant {
        get {
            return ResourceManager.GetString("Settings_ScopeTenant", resourceCulture);
        }
    }
    
    public static string Settings_ScopeTenants {
        get {
            return ResourceManager.GetString("Settings_ScopeTenants", resourceCulture);
        }
    }
    
    public static string Settings_Simulation {
        get {
            return ResourceManager.GetString("Settings_Simulation", resourceCulture);
        }
    }
    
    public static string Settings_Tenant {
        get {
            return ResourceManager.GetString("Settings_Tenant", resourceCulture);
        }
    }
    
    public static string Settings_Theme {
        get {
            return ResourceManager.GetString("Settings_Theme", resourceCulture);
        }
    }
    
    public static string Settings_ThemeFollowsWindows {
        get {
            return ResourceManager.GetString("Settings_ThemeFollowsWindows", resourceCulture);
        }
    }
    
    public static string Shell_CommandBar {
        get {
            return ResourceManager.GetString("Shell_CommandBar", resourceCulture);
        }
    }
    
    public static string Shell_Help {
        get {
            return ResourceManager.GetString("Shell_Help", resourceCulture);
        }
    }
    
    public static string Shell_HelpTooltip {
        get {
            return ResourceManager.GetString("Shell_HelpTooltip", resourceCulture);
        }
    }
    
    public static string Shell_Navigation {
        get {
            return ResourceManager.GetString("Shell_Navigation", resourceCulture);
        }
    }
    
    public static string Shell_SearchLabel {
        get {
            return ResourceManager.GetString("Shell_SearchLabel", resourceCulture);
        }
    }
    
    public static string Shell_SearchNoResult {
        get {
            return ResourceManager.GetString("Shell_SearchNoResult", resourceCulture);
        }
    }
    
    public static string Shell_SearchPlaceholder {
        get {
            return ResourceManager.GetString("Shell_SearchPlaceholder", resourceCulture);
        }
    }
    
    public static string Shell_Settings {
        get {
            return ResourceManager.GetString("Shell_Settings", resourceCulture);
        }
    }
    
    public static string Shell_SettingsTooltip {
        get {
            return ResourceManager.GetString("Shell_SettingsTooltip", resourceCulture);
        }
    }
    
    public static string Shell_ToolName {
        get {
            return ResourceManager.GetString("Shell_ToolName", resourceCulture);
        }
    }
    
    public static string Shell_WindowTitle {
        get {
            return ResourceManager.GetString("Shell_WindowTitle", resourceCulture);
        }
    }
    
    public static string SignIn_Intro {
        get {
            return ResourceManager.GetString("SignIn_Intro", resourceCulture);
        }
    }
    
    public static string SignIn_Password {
        get {
            return ResourceManager.GetString("SignIn_Password", resourceCulture);
        }
    }
    
    public static string SignIn_SignedIn {
        get {
            return ResourceManager.GetString("SignIn_SignedIn", resourceCulture);
        }
    }
    
    public static string SignIn_SignOut {
        get {
            return ResourceManager.GetString("SignIn_SignOut", resourceCulture);
        }
    }
    
    public static string SignIn_Submit {
        get {
            return ResourceManager.GetString("SignIn_Submit", resourceCulture);
        }
    }
    
    public static string SignIn_Title {
        get {
            return ResourceManager.GetString("SignIn_Title", resourceCulture);
        }
    }
    
    public static string SignIn_Totp {
        get {
            return ResourceManager.GetString("SignIn_Totp", resourceCulture);
        }
    }
    
    public static string SignIn_Working {
        get {
            return ResourceManager.GetString("SignIn_Working", resourceCulture);
        }
    }
    
    public static string Tenant_Active {
        get {
            return ResourceManager.GetString("Tenant_Active", resourceCulture);
        }
    }
    
    public static string Tenant_Change {
        get {
            return ResourceManager.GetString("Tenant_Change", resourceCulture);
        }
    }
    
    public static string Tenant_ChangeConfirm {
        get {
            return ResourceManager.GetString("Tenant_ChangeConfirm", resourceCulture);
        }
    }
    
    public static string Tenant_ChangeTitle {
        get {
            return ResourceManager.GetString("Tenant_ChangeTitle", resourceCulture);
        }
    }
    
    public static string Tenant_Choose {
        get {
            return ResourceManager.GetString("Tenant_Choose", resourceCulture);
        }
    }
    
    public static string Tenant_Label {
        get {
            return ResourceManager.GetString("Tenant_Label", resourceCulture);
        }
    }
    
    public static string Tenant_None {
        get {
            return ResourceManager.GetString("Tenant_None", resourceCulture);
        }
    }
    
    public static string Tenant_NotAllowed {
        get {
            return ResourceManager.GetString("Tenant_NotAllowed", resourceCulture);
        }
    }
    
    public static string Tenant_SelectorLabel {
        get {
            return ResourceManager.GetString("Tenant_SelectorLabel", resourceCulture);
        }
    }
    
    public static string TunnelName_Current {
        get {
            return ResourceManager.GetString("TunnelName_Current", resourceCulture);
        }
    }
    
    public static string TunnelName_DefaultInUse {
        get {
            return ResourceManager.GetString("TunnelName_DefaultInUse", resourceCulture);
        }
    }
    
    public static string TunnelName_Empty {
        get {
            return ResourceManager.GetString("TunnelName_Empty", resourceCulture);
        }
    }
    
    public static string TunnelName_FrozenNote {
        get {
            return ResourceManager.GetString("TunnelName_FrozenNote", resourceCulture);
        }
    }
    
    public static string TunnelName_Intro {
        get {
            return ResourceManager.GetString("TunnelName_Intro", resourceCulture);
        }
    }
    
    public static string TunnelName_Invalid {
        get {
            return ResourceManager.GetString("TunnelName_Invalid", resourceCulture);
        }
    }
    
    public static string TunnelName_Label {
        get {
            return ResourceManager.GetString("TunnelName_Label", resourceCulture);
        }
    }
    
    public static string TunnelName_Reset {
        get {
            return ResourceManager.GetString("TunnelName_Reset", resourceCulture);
        }
    }
    
    public static string TunnelName_ResetConfirm {
        get {
            return ResourceManager.GetString("TunnelName_ResetConfirm", resourceCulture);
        }
    }
    
    public static string TunnelName_ResetDone {
        get {
            return ResourceManager.GetString("TunnelName_ResetDone", resourceCulture);
        }
    }
    
    public static string TunnelName_Save {
        get {
            return ResourceManager.GetString("TunnelName_Save", resourceCulture);
        }
    }
    
    public static string TunnelName_Saved {
        get {
            return ResourceManager.GetString("TunnelName_Saved", resourceCulture);
        }
    }
    
    public static string TunnelName_TooLong {
        get {
            return ResourceManager.GetString("TunnelName_TooLong", resourceCulture);
        }
    }
    
    public static string Unlock_ApiAddressRefused {
        get {
            return ResourceManager.GetString("Unlock_ApiAddressRefused", resourceCulture);
        }
    }
    
    public static string Unlock_AttemptsLeft {
        get {
            return ResourceManager.GetString("Unlock_AttemptsLeft", resourceCulture);
        }
    }
    
    public static string Unlock_Damaged {
        get {
            return ResourceManager.GetString("Unlock_Damaged", resourceCulture);
        }
    }
    
    public static string Unlock_Open {
        get {
            return ResourceManager.GetString("Unlock_Open", resourceCulture);
        }
    }
    
    public static string Unlock_Password {
        get {
            return ResourceManager.GetString("Unlock_Password", resourceCulture);
        }
    }
    
    public static string Unlock_Pin {
        get {
            return ResourceManager.GetString("Unlock_Pin", resourceCulture);
        }
    }
    
    public static string Unlock_Title {
        get {
            return ResourceManager.GetString("Unlock_Title", resourceCulture);
        }
    }
    
    public static string Unlock_Wiped {
        get {
            return ResourceManager.GetString("Unlock_Wiped", resourceCulture);
        }
    }
    
    public static string Welcome_AutoStart {
        get {
            return ResourceManager.GetString("Welcome_AutoStart", resourceCulture);
        }
    }
    
    public static string Welcome_ConnectAtEnd {
        get {
            return ResourceManager.GetString("Welcome_ConnectAtEnd", resourceCulture);
        }
    }
    
    public static string Welcome_DesktopShortcut {
        get {
            return ResourceManager.GetString("Welcome_DesktopShortcut", resourceCulture);
        }
    }
    
    public static string Welcome_EmailInvalid {
        get {
            return ResourceManager.GetString("Welcome_EmailInvalid", resourceCulture);
        }
    }
    
    public static string Welcome_FirstName {
        get {
            return ResourceManager.GetString("Welcome_FirstName", resourceCulture);
        }
    }
    
    public static string Welcome_Language {
        get {
            return ResourceManager.GetString("Welcome_Language", resourceCulture);
        }
    }
    
    public static string Welcome_LanguageInvalid {
        get {
            return ResourceManager.GetString("Welcome_LanguageInvalid", resourceCulture);
        }
    }
    
    public static string Welcome_Message {
        get {
            return ResourceManager.GetString("Welcome_Message", resourceCulture);
        }
    }
    
    public static string Welcome_Organization {
        get {
            return ResourceManager.GetString("Welcome_Organization", resourceCulture);
        }
    }
    
    public static string Welcome_ProfileName {
        get {
            return ResourceManager.GetString("Welcome_ProfileName", resourceCulture);
        }
    }
    
    public static string Welcome_SupportEmail {
        get {
            return ResourceManager.GetString("Welcome_SupportEmail", resourceCulture);
        }
    }
    
    public static string Welcome_SupportPhone {
        get {
            return ResourceManager.GetString("Welcome_SupportPhone", resourceCulture);
        }
    }
    
    public static string Welcome_SupportUrl {
        get {
            return ResourceManager.GetString("Welcome_SupportUrl", resourceCulture);
        }
    }
    
    public static string Welcome_TooLong {
        get {
            return ResourceManager.GetString("Welcome_TooLong", resourceCulture);
        }
    }
    
    public static string Welcome_UrlInvalid {
        get {
            return ResourceManager.GetString("Welcome_UrlInvalid", resourceCulture);
        }
    }
}
