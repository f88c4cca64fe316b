namespace ZalvaRa.Packaging.Enrollment;

/// <summary>
/// Capabilities the API offered to the configurator for one scope.
/// </summary>
public sealed class ConfiguratorCapabilities
{
    /// <summary>Empty set: no capability.</summary>
    public static readonly ConfiguratorCapabilities None = new();

    /// <summary>Scope whose envelope supplied these capabilities.</summary>
    public ConfiguratorScope Scope { get; init; }

    /// <summary><c>lire</c>: reading the tenant or the tunnel.</summary>
    public bool CanRead { get; init; }

    /// <summary><c>creer</c>.</summary>
    public bool CanOperate { get; init; }

    /// <summary><c>revoquer</c>.</summary>
    public bool CanRevoke { get; init; }

    /// <summary>
    /// <c>selecteur_tenant</c>: the API proposes the tenants the caller may
    /// access from this endpoint.
    /// </summary>
    public bool HasTenantSelector { get; init; }

    /// <summary><c>gerer_profils</c>.</summary>
    public bool CanManageProfiles { get; init; }

    /// <summary><c>lire_tenant</c>.</summary>
    public bool CanReadTenant { get; init; }

    /// <summary>
    /// <c>modifier_nom_tunnel</c>, together with <c>lire_tenant</c>: renames a
    /// tunnel from its detail view.
    /// </summary>
    public bool CanRenameTunnel { get; init; }

    /// <summary>
    /// <c>chercher_annuaire</c>: searching the tenant directory.
    /// </summary>
    public bool CanSearchDirectory { get; init; }

    /// <summary><c>parcourir_annuaire</c>: enumerating a directory branch.</summary>
    public bool CanBrowseDirectory { get; init; }

    /// <summary>
    /// <c>chercher_annuaire_corps</c>.
    /// </summary>
    public bool CanSearchDirectoryInBody { get; init; }

    /// <summary>
    /// Derived from the scope alone, so no received capability can grant it.
    /// </summary>
    public bool CanIssueCodes { get; init; }

    /// <summary>
    /// <c>profil_admin</c>: attributing an administration profile.
    /// </summary>
    public bool CanAssignAdminProfile { get; init; }

    /// <summary>
    /// Global administration: the envelope in <see cref="ConfiguratorScope.Global"/>
    /// announced <c>profil_admin</c>.
    /// </summary>
    public bool CanAdministerGlobally { get; init; }

    /// <summary><c>totp_requis</c>.</summary>
    public bool TotpRequired { get; init; }

    /// <summary>
    /// Session types announced in <c>sujets</c>, restricted to
    /// <see cref="CapabilityMap.KnownSubjects"/>.
    /// </summary>
    public IReadOnlyList<string> Subjects { get; init; } = [];

    /// <summary>Value of <c>possibilites.role</c>; <see langword="null"/> when the member is absent or does not respect <c>[a-zA-Z0-9]{1,64}</c>.</summary>
    public string? Role { get; init; }

    /// <summary>Redacted representation: no capability list, no principal name.</summary>
    public override string ToString()
    {
        // Subjects, Role and TotpRequired are left out of the text so logs carry flags only.
        return $"ConfiguratorCapabilities {{ Scope = {Scope}, Read = {CanRead}, Operate = {CanOperate}, Revoke = {CanRevoke}, Profiles = {CanManageProfiles}, Tenant = {CanReadTenant}, TunnelName = {CanRenameTunnel}, Directory = {CanSearchDirectory}, DirectoryTree = {CanBrowseDirectory}, DirectoryBody = {CanSearchDirectoryInBody}, Codes = {CanIssueCodes}, Admin = {CanAssignAdminProfile}, Global = {CanAdministerGlobally} }}";
    }
}
