using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRa.Core.Policy.Json;

/// <summary>Claims body for a signed <c>install-options</c> file.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class InstallOptionsClaims
{
    /// <summary>
    /// exp may be left out entirely, but an explicit JSON null is refused by the setter.
    /// </summary>
    private long? _exp;

    /// <summary>
    /// JsonRequired rejects a missing key but not a null, hence the separate NotNull setters on the
    /// optional members.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("purpose")]
    public string Purpose { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("serial")]
    public long Serial { get; set; }

    [JsonRequired]
    [JsonPropertyName("iat")]
    public long Iat { get; set; }

    [JsonPropertyName("exp")]
    public long? Exp
    {
        get => _exp;
        set => _exp = Required.NotNull<long>(value);
    }

    /// <summary>
    /// Kept as a raw JsonElement so TryParseInstallation can validate it separately.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("installation")]
    public JsonElement Installation { get; set; }
}

/// <summary>
/// The installation block of the policy.
/// </summary>
/// <remarks>
/// Every key is optional — absence defers the decision to the build's own rule.
/// </remarks>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class InstallationDocument
{
    /// <summary>
    /// The backing fields stay null when a key is absent; the setters run only when the key is
    /// present, so an explicit null is rejected while absence remains allowed.
    /// </summary>
    private InstallOptionDocument? _autostart;
    private InstallOptionDocument? _desktopShortcut;
    private InstallOptionDocument? _keepTunnelsOnUninstall;
    private string? _caChain;

    /// <summary>Start the agent at sign-in.</summary>
    public InstallOptionDocument? Autostart
    {
        get => _autostart;
        set => _autostart = Required.NotNull<InstallOptionDocument>(value);
    }

    /// <summary>Put the Start menu shortcut on the desktop.</summary>
    public InstallOptionDocument? DesktopShortcut
    {
        get => _desktopShortcut;
        set => _desktopShortcut = Required.NotNull<InstallOptionDocument>(value);
    }

    /// <summary>Whether the uninstaller keeps this tenant's tunnels.</summary>
    public InstallOptionDocument? KeepTunnelsOnUninstall
    {
        get => _keepTunnelsOnUninstall;
        set => _keepTunnelsOnUninstall = Required.NotNull<InstallOptionDocument>(value);
    }

    /// <summary>
    /// How a certificate that verifies against no root is treated; one of <c>CaChainModes.All</c>.
    /// </summary>
    public string? CaChain
    {
        get => _caChain;
        set => _caChain = Required.NotNull<string>(value);
    }
}

/// <summary>One installation option as the policy states it.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class InstallOptionDocument
{
    /// <summary>
    /// Absent stays null, which ToOption treats as not forced; an explicit null is rejected by the
    /// setter.
    /// </summary>
    private bool? _forced;

    /// <summary>The value the policy asks for.</summary>
    [JsonRequired]
    public bool Value { get; set; }

    /// <summary>Whether a build may override it. Absent means it may.</summary>
    public bool? Forced
    {
        get => _forced;
        set => _forced = Required.NotNull<bool>(value);
    }
}
