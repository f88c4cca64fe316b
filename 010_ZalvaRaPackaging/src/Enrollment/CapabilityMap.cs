using System.Text.Json;

namespace ZalvaRa.Packaging.Enrollment;

/// <summary>
/// Translation from the capabilities offered by the API to the interface.
/// </summary>
/// <remarks>
/// Only capabilities set to <c>true</c> are granted; permission and
/// authentication stay decided by the API at each action. Operating is
/// <c>creer</c>; revoking is <c>revoquer</c>, and neither excludes the other.
/// Without a scope or a <c>possibilites</c> object nothing is granted, and a
/// role that is not expressible as <c>[a-zA-Z0-9]{1,64}</c> is dropped.
/// </remarks>
public static class CapabilityMap
{
    /// <summary><c>lire</c>.</summary>
    public const string Read = "lire";

    /// <summary><c>creer</c>.</summary>
    public const string Create = "creer";

    /// <summary><c>revoquer</c>.</summary>
    public const string Revoke = "revoquer";

    /// <summary><c>profil_admin</c>: attributing an administration profile.</summary>
    public const string AdminProfile = "profil_admin";

    /// <summary><c>gerer_profils</c>.</summary>
    public const string ManageProfiles = "gerer_profils";

    /// <summary><c>lire_tenant</c>.</summary>
    public const string ReadTenant = "lire_tenant";

    /// <summary><c>modifier_nom_tunnel</c>.</summary>
    public const string RenameTunnel = "modifier_nom_tunnel";

    /// <summary><c>chercher_annuaire</c>.</summary>
    public const string SearchDirectory = "chercher_annuaire";

    /// <summary><c>parcourir_annuaire</c>.</summary>
    public const string BrowseDirectory = "parcourir_annuaire";

    /// <summary><c>chercher_annuaire_corps</c>.</summary>
    public const string SearchDirectoryInBody = "chercher_annuaire_corps";

    /// <summary><c>selecteur_tenant</c>.</summary>
    public const string TenantSelector = "selecteur_tenant";

    /// <summary><c>totp_requis</c>.</summary>
    public const string TotpRequired = "totp_requis";

    /// <summary><c>sujets</c>.</summary>
    public const string Subjects = "sujets";

    /// <summary><c>role</c>.</summary>
    public const string Role = "role";

    /// <summary>
    /// Translates the capabilities offered by the envelope into the set the
    /// interface acts on.
    /// </summary>
    /// <param name="possibilities">The <c>possibilites</c> object of the documented envelope.</param>
    /// <param name="scope">
    /// Scope asked for the invocation; without one the envelope grants nothing.
    /// </param>
    public static ConfiguratorCapabilities Build(JsonElement possibilities, ConfiguratorScope scope)
    {
        // An absent or non-object possibilites element (including a default JsonElement, whose
        // kind is Undefined) grants nothing, as does a missing scope.
        if (scope == ConfiguratorScope.None || possibilities.ValueKind != JsonValueKind.Object)
        {
            return ConfiguratorCapabilities.None;
        }

        // Only Tenant and Tenants count as administration; Global does not issue codes even though
        // it may administer globally.
        bool isAdministration = scope is ConfiguratorScope.Tenant or ConfiguratorScope.Tenants;

        // The role must be a string of 1 to 64 ASCII letters or digits; anything else, including
        // an empty string or a number, leaves Role null rather than refusing the document.
        string? role = possibilities.TryGetProperty(Role, out JsonElement element)
            && element.ValueKind == JsonValueKind.String
            && element.GetString() is { Length: >= 1 and <= 64 } label
            && label.All(char.IsAsciiLetterOrDigit)
                ? label
                : null;

        return new ConfiguratorCapabilities
        {
            Scope = scope,
            CanRead = IsTrue(possibilities, Read),
            CanOperate = IsTrue(possibilities, Create),
            CanRevoke = IsTrue(possibilities, Revoke),
            HasTenantSelector = IsTrue(possibilities, TenantSelector),
            CanManageProfiles = IsTrue(possibilities, ManageProfiles),
            CanReadTenant = IsTrue(possibilities, ReadTenant),

            // Renaming a tunnel needs lire_tenant as well.
            CanRenameTunnel = IsTrue(possibilities, ReadTenant) && IsTrue(possibilities, RenameTunnel),

            CanSearchDirectory = IsTrue(possibilities, SearchDirectory),
            CanBrowseDirectory = IsTrue(possibilities, BrowseDirectory),
            CanSearchDirectoryInBody = IsTrue(possibilities, SearchDirectoryInBody),

            CanIssueCodes = isAdministration,

            CanAssignAdminProfile = IsTrue(possibilities, AdminProfile),

            // Global administration is the administration profile offered in Global scope.
            CanAdministerGlobally = scope == ConfiguratorScope.Global && IsTrue(possibilities, AdminProfile),

            TotpRequired = IsTrue(possibilities, TotpRequired),
            Subjects = SubjectsOf(possibilities),
            Role = role
        };
    }

    /// <summary>
    /// Only the JSON literal true grants; "true" as a string, 1 or null are treated as absent.
    /// </summary>
    private static bool IsTrue(JsonElement possibilities, string name)
    {
        return possibilities.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Session types the interface accepts from <c>sujets</c>; any other entry
    /// of the envelope is ignored.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownSubjects = ["ad", "torrotia"];

    /// <summary>
    /// Entries are filtered against KnownSubjects with ordinal comparison, so "AD" is dropped, and
    /// duplicates collapse to one; a missing or non-array member yields an empty list.
    /// </summary>
    private static string[] SubjectsOf(JsonElement possibilities)
    {
        if (!possibilities.TryGetProperty(Subjects, out JsonElement subjects)
            || subjects.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return subjects
            .EnumerateArray()
            .Where(static item => item.ValueKind == JsonValueKind.String)
            .Select(static item => item.GetString())
            .Where(item => item is not null && KnownSubjects.Contains(item, StringComparer.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToArray()!;
    }
}
