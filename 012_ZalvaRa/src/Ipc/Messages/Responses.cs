namespace ZalvaRa.Ipc.Messages;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>Sealed base for all daemon → client response messages.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(StatusResponse), "StatusResponse")]
[JsonDerivedType(typeof(ProfileResult), "ProfileResult")]
[JsonDerivedType(typeof(TunnelListResponse), "TunnelListResponse")]
[JsonDerivedType(typeof(TunnelSavedResponse), "TunnelSavedResponse")]
[JsonDerivedType(typeof(SupportBundleResponse), "SupportBundleResponse")]
[JsonDerivedType(typeof(HelloAck), "HelloAck")]
[JsonDerivedType(typeof(ErrorResponse), "ErrorResponse")]
[JsonDerivedType(typeof(PackageReport), "PackageReport")]
[JsonDerivedType(typeof(DiagnosticsReceipt), "DiagnosticsReceipt")]
[JsonDerivedType(typeof(UpdateStatus), "UpdateStatus")]
[JsonDerivedType(typeof(HintStagedResponse), "HintStagedResponse")]
public abstract record ResponseMessage;

/// <summary>Daemon acknowledgement of the initial Hello.</summary>
public sealed record HelloAck(
    int ProtocolVersion,
    string DaemonVersion) : ResponseMessage;

/// <summary>Response to a <see cref="StatusRequest"/>.</summary>
public sealed record StatusResponse(
    string State,
    string Summary,
    string? NoticeKind = null,
    string? NoticeMessage = null,
    string? ActionLabel = null,
    string? ActionUrl = null) : ResponseMessage;

/// <summary>Daemon's verdict on a named-tunnel provisioning request.</summary>
public sealed record ProfileResult : ResponseMessage
{
    /// <summary>
    /// Required, so deserialization fails when the daemon omits it; every verdict must name an
    /// outcome.
    /// </summary>
    public required string Outcome { get; init; }

    /// <summary>
    /// Required even when no tunnel was provisioned; the daemon sends an empty list rather than
    /// omitting it.
    /// </summary>
    public required IReadOnlyList<string> Tunnels { get; init; }

    public long? Serial { get; init; }

    public int? HttpStatus { get; init; }

    public string? Host { get; init; }

    /// <summary>
    /// Settable rather than init-only, so this flag can be changed on a received verdict after
    /// deserialization.
    /// </summary>
    public bool Connect { get; set; }

    /// <summary>
    /// Settable like Connect, unlike the other fields of this record, which are fixed once built.
    /// </summary>
    public bool Locked { get; set; }

    public bool InterruptsTunnel { get; init; }

    /// <summary>
    /// Not nullable, so an absent value reads as zero rather than null.
    /// </summary>
    public long NoticeId { get; init; }

    public bool OfferKey { get; init; }

    /// <summary>
    /// Null means no retry delay was given, which is distinct from zero seconds.
    /// </summary>
    public int? RetryAfterSeconds { get; init; }
}

/// <summary>A tunnel carried inside a provisioning package.</summary>
public sealed record PackageTunnel
{
    /// <summary>
    /// The only required member; a package tunnel may arrive with no Id, key or endpoint.
    /// </summary>
    public required string DisplayName { get; init; }

    public string? Id { get; init; }

    public string? PublicKey { get; init; }

    /// <summary>
    /// Defaults to empty, so an omitted list deserializes as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Addresses { get; init; } = [];

    public string? Endpoint { get; init; }

    /// <summary>
    /// Empty by default like Addresses; consumers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<string> AllowedIps { get; init; } = [];

    /// <summary>
    /// Only reports whether a preshared key exists, so the key itself is not carried in this
    /// record.
    /// </summary>
    public bool HasPresharedKey { get; init; }

    /// <summary>
    /// Locked and Connect default to false when the package omits them.
    /// </summary>
    public bool Locked { get; init; }

    public bool Connect { get; init; }
}

/// <summary>Daemon-held tunnel information returned to the UI.</summary>
public sealed record TunnelInfo(
    string DisplayName,
    string? Id,
    string? PublicKey,
    IReadOnlyList<string> Addresses,
    string? Endpoint,
    IReadOnlyList<string> AllowedIps,
    bool HasPresharedKey,
    // Whether this profile is admin-locked (negotiation refused: install/remove/rename/set-active/ungate).
    // Admin-only writes; the user can only switch connections to an already-installed tunnel.
    bool Locked);

/// <summary>Daemon's answer to a TunnelListRequest — every saved tunnel, connected or not.</summary>
/// <param name="Active">The shared active selection (null when none is set).</param>
public sealed record TunnelListResponse(
    string? Active,
    IReadOnlyList<TunnelInfo> Tunnels) : ResponseMessage;

/// <summary>The daemon's verdict on one staged profile's install/replace/remove (RegisterOutcome).</summary>
/// <param name="Operation">ADD | REPLACE | REMOVE.</param>
/// <param name="Status">PENDING_ON_LOGIN | REGISTERED | METADATA_ONLY | NOT_REGISTERED.</param>
/// <param name="Detail">Why it ended where it did (esp. NOT_REGISTERED).</param>
public sealed record TunnelOutcome(
    string DisplayName,
    string Operation,
    string Status,
    string? Detail);

/// <summary>
/// Wire result of an install/replace/remove batch: per-tunnel outcomes plus whether tunnels are enabled.
/// </summary>
public sealed record ProfileApplyResult(
    IReadOnlyList<TunnelOutcome> Outcomes,
    bool Enabled,
    string? Warning = null);

/// <summary>Daemon's answer to a successful InstallTunnelsRequest (what it reports for app installed[]).</summary>
public sealed record TunnelSavedResponse(
    IReadOnlyList<string> Installed) : ResponseMessage;

/// <summary>Daemon's answer to a SupportBundleRequest — where the bundle was written.</summary>
public sealed record SupportBundleResponse(
    string Path,
    IReadOnlyList<string> AttachSet,
    string GitHubNewIssueUrl,
    string SupportEmail) : ResponseMessage;

/// <summary>Daemon's answer to a DiagnosticsRequest — exports the bundle for the main process to emit.</summary>
public sealed record DiagnosticsReceipt(
    string Path,
    string Kind,
    string? JsonBase64,
    string? Error = null) : ResponseMessage;

/// <summary>Confirms a TunnelHint was staged by the daemon for the next provisioning pass.</summary>
public sealed record HintStagedResponse() : ResponseMessage;

/// <summary>Generic error reply.</summary>
public sealed record ErrorResponse(
    string Code,
    string Message) : ResponseMessage;

/// <summary>Daemon outcome for UpdateCheckRequest.</summary>
public sealed record UpdateStatus(
    string State, // UpToDate | UpdateAvailable | UpdateStaged | NotConfigured | Error
    string CurrentVersion,
    string? AvailableVersion = null,
    string? StagedVersion = null,
    string? DownloadUrl = null,
    string? SignatureUrl = null,
    bool IntegrityVerified = false,
    bool SignatureVerified = false,
    bool NewKeyAccepted = false,
    string? Error = null,
    IReadOnlyList<string>? KeyIds = null,
    IReadOnlyList<long>? ProvenanceSerials = null) : ResponseMessage;

/// <summary>
/// Daemon's verdict on a package-signing request (generate/sign/install/support/read). Addressed by the
/// stable KeyId, never by a file path: the daemon's roots stay LocalSystem/elevation-only.
/// </summary>
public sealed record PackageReport(
    bool Success,
    string Operation,
    string? Error = null,
    string? KeyId = null,
    IReadOnlyList<string>? KeyIds = null,
    bool NewKeyAccepted = false,
    IReadOnlyList<long>? ProvenanceSerials = null) : ResponseMessage;
