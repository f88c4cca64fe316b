using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRa.Core.Policy.Json;

/// <summary>
/// The public tunnel policy document, version 1.4: the payload the installation package carries,
/// wire-compatible with the policy tool's output, member for member, under the same names and
/// nothing more. "installation" and "multisite" are 1.4 additions; a 1.2 or 1.3 document omits
/// them, and the configurator defaults them (an absent "multisite" means false).
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class TunnelPolicyDocument
{
    /// <summary>
    /// Required, so a document without a version fails even though every other member is optional.
    /// </summary>
    [JsonRequired]
    public int Version { get; set; }

    /// <summary>
    /// Absent leaves null and the consumer chooses a default; an explicit null fails the parse.
    /// </summary>
    private int? _refreshMinutes;
    public int? RefreshMinutes { get => _refreshMinutes; set => _refreshMinutes = Required.NotNull(value); }

    private TunnelRulesDocument? _tunnels;
    /// <summary>
    /// The getter suppresses null: an absent "tunnels" reads as null despite the non-nullable type,
    /// so readers must not assume presence.
    /// </summary>
    public TunnelRulesDocument Tunnels { get => _tunnels!; set => _tunnels = Required.NotNull(value); }

    private List<string>? _lockedTunnels;
    public List<string> LockedTunnels { get => _lockedTunnels!; set => _lockedTunnels = Required.NotNull(value); }

    private UpdatesDocument? _updates;
    public UpdatesDocument Updates { get => _updates!; set => _updates = Required.NotNull(value); }

    private InstallationDocument? _installation;
    /// <summary>
    /// Null when a pre-1.4 document omits it, until the configurator supplies a default through
    /// WithInstallation.
    /// </summary>
    public InstallationDocument Installation { get => _installation!; set => _installation = Required.NotNull(value); }

    private bool? _multisite;
    /// <summary>
    /// Null means absent, which the configurator treats as false.
    /// </summary>
    public bool? Multisite { get => _multisite; set => _multisite = Required.NotNull(value); }

    /// <summary>
    /// Bypasses the setter guard on purpose: it fills a default after parsing and may store any
    /// value, including null.
    /// </summary>
    public TunnelPolicyDocument WithInstallation(InstallationDocument installation)
    {
        _installation = installation;
        return this;
    }

    /// <summary>
    /// Accepts null, unlike the JSON setter, so a default can leave the member absent.
    /// </summary>
    public TunnelPolicyDocument WithMultisite(bool? multisite)
    {
        _multisite = multisite;
        return this;
    }
}

/// <summary>The actions gated by the tunnel manager, under the same names as the policy tool's wire form.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class TunnelRulesDocument
{
    private string? _add;
    public string Add { get => _add!; set => _add = Required.NotNull(value); }

    private string? _edit;
    public string Edit { get => _edit!; set => _edit = Required.NotNull(value); }

    private string? _delete;
    public string Delete { get => _delete!; set => _delete = Required.NotNull(value); }

    private string? _import;
    public string Import { get => _import!; set => _import = Required.NotNull(value); }

    private string? _connect;
    public string Connect { get => _connect!; set => _connect = Required.NotNull(value); }

    private string? _disconnect;
    public string Disconnect { get => _disconnect!; set => _disconnect = Required.NotNull(value); }

    private string? _viewDetails;
    public string ViewDetails { get => _viewDetails!; set => _viewDetails = Required.NotNull(value); }

    /// <summary>The administration audience of the configurator's own actions; 1.3 addition.</summary>
    private string? _profileUpdate;
    /// <summary>
    /// Null in a pre-1.3 document; WithProfileUpdate fills it in after parsing.
    /// </summary>
    public string ProfileUpdate { get => _profileUpdate!; set => _profileUpdate = Required.NotNull(value); }

    /// <summary>The administration audience of the session diagnostics bundle; 1.3 addition.</summary>
    private string? _diagnostics;
    public string Diagnostics { get => _diagnostics!; set => _diagnostics = Required.NotNull(value); }

    /// <summary>
    /// Writes the field directly, skipping the parse-time null guard.
    /// </summary>
    public TunnelRulesDocument WithProfileUpdate(string audience)
    {
        _profileUpdate = audience;
        return this;
    }

    public TunnelRulesDocument WithDiagnostics(string audience)
    {
        _diagnostics = audience;
        return this;
    }
}

/// <summary>The published update channel; the same four names as the policy tool's wire form.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class UpdatesDocument
{
    private string? _channel;
    public string Channel { get => _channel!; set => _channel = Required.NotNull(value); }

    private int? _checkIntervalHours;
    /// <summary>
    /// The three interval members are optional: absent stays null, explicit null fails.
    /// </summary>
    public int? CheckIntervalHours { get => _checkIntervalHours; set => _checkIntervalHours = Required.NotNull(value); }

    private int? _deferHours;
    public int? DeferHours { get => _deferHours; set => _deferHours = Required.NotNull(value); }

    private int? _mandatoryNoticeMinutes;
    public int? MandatoryNoticeMinutes { get => _mandatoryNoticeMinutes; set => _mandatoryNoticeMinutes = Required.NotNull(value); }
}
