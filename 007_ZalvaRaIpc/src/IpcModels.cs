/*
 * Holds the string constants that both ends of the IPC channel use as wire values: message type
 * names, connection statuses, error codes, policy sources, profile update outcomes, update states,
 * update error codes and device states. Each group is a static class of const strings. C# compiles
 * const values into every referencing assembly, so a changed value reaches a consumer only once
 * that consumer is rebuilt. The groups are spelled in different ways (PascalCase, lowercase,
 * camelCase, snake_case), and some texts repeat across groups, so a value has meaning only
 * together with the field that carries it. The Messages import lets the UpdateStatus doc reference
 * resolve.
 */
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Ipc;

/// <summary>
/// Message type names are PascalCase and match their constant names letter for letter; for example,
/// GetState is "GetState".
/// </summary>
public static class IpcMessageTypes
{
    public const string GetState = "GetState";
    public const string ListTunnels = "ListTunnels";
    public const string GetTunnel = "GetTunnel";
    public const string SaveTunnel = "SaveTunnel";
    public const string ImportTunnel = "ImportTunnel";
    public const string ImportPackage = "ImportPackage";
    public const string VerifyPackage = "VerifyPackage";
    public const string DeleteTunnel = "DeleteTunnel";
    public const string Connect = "Connect";
    public const string Disconnect = "Disconnect";
    public const string GetUpdateStatus = "GetUpdateStatus";
    public const string CheckForUpdates = "CheckForUpdates";
    public const string InstallUpdate = "InstallUpdate";
    public const string ImportInstallKey = "ImportInstallKey";
    public const string UpdateProfile = "UpdateProfile";
    public const string ApplyProfileUpdate = "ApplyProfileUpdate";
    public const string SyncDevice = "SyncDevice";
    public const string SendDiagnostics = "SendDiagnostics";
    public const string GetSessions = "GetSessions";
    public const string GetEvents = "GetEvents";
    public const string GetSettings = "GetSettings";
    public const string SaveSettings = "SaveSettings";
    public const string Subscribe = "Subscribe";
    public const string Result = "Result";
    public const string Error = "Error";
    public const string StateChanged = "StateChanged";
    public const string EventLogged = "EventLogged";
}

/// <summary>
/// Status texts are lowercase; "failed" is also the text of UpdateStates.Failed, so a reader must
/// know which field the value came from.
/// </summary>
public static class ConnectionStatus
{
    public const string Disconnected = "disconnected";
    public const string Connecting = "connecting";
    public const string Connected = "connected";
    public const string Disconnecting = "disconnecting";
    public const string Failed = "failed";
}

/// <summary>
/// Codes are snake_case; "forbidden" is also the text of ProfileOutcomes.Forbidden, so these two
/// groups cannot be told apart by text alone.
/// </summary>
public static class IpcErrorCodes
{
    public const string FrameTooLarge = "frame_too_large";
    public const string InvalidFrame = "invalid_frame";
    public const string UnsupportedVersion = "unsupported_version";
    public const string UnknownType = "unknown_type";
    public const string InvalidRequest = "invalid_request";
    public const string Forbidden = "forbidden";
    public const string PolicyDenied = "policy_denied";
    public const string TunnelLocked = "tunnel_locked";
    public const string SettingLocked = "setting_locked";
    public const string PolicyInvalid = "policy_invalid";
    public const string PolicySignatureInvalid = "policy_signature_invalid";
    public const string PolicyExpired = "policy_expired";
    public const string PolicyRolledBack = "policy_rolled_back";
    public const string PolicyUnavailable = "policy_unavailable";
    public const string PackageInvalid = "package_invalid";
    public const string NotFound = "not_found";
    public const string AlreadyExists = "already_exists";
    public const string TunnelActive = "tunnel_active";
    public const string ValidationFailed = "validation_failed";
    public const string TunnelFailed = "tunnel_failed";
    public const string InternalError = "internal_error";
}

/// <summary>
/// Policy source texts are single lowercase words that match the constant names written in lower
/// case.
/// </summary>
public static class PolicySources
{
    public const string Default = "default";
    public const string Local = "local";
    public const string Managed = "managed";
    public const string Remote = "remote";
    public const string Restrictive = "restrictive";
}

/// <summary>Вердикт обновления профиля устройства.</summary>
public static class ProfileOutcomes
{
    /// <summary>
    /// Outcome texts are snake_case. UpToDate here is "up_to_date", while UpdateStates.UpToDate is
    /// "upToDate", so the two constants are not interchangeable.
    /// </summary>
    public const string Imported = "imported";
    public const string UpdatePending = "update_pending";
    public const string DeviceUnknown = "device_unknown";
    public const string KeyRefused = "key_refused";
    public const string SerialRefused = "serial_refused";
    public const string NotAPackage = "not_a_package";
    public const string ImportRestricted = "import_restricted";
    public const string KeyAttemptsLimited = "key_attempts_limited";
    public const string UpdateChanged = "update_changed";
    public const string Updated = "updated";
    public const string UpToDate = "up_to_date";
    public const string NoKey = "no_key";
    public const string KeyInvalid = "key_invalid";
    public const string KeyWrongProduct = "key_wrong_product";
    public const string KeyRevoked = "key_revoked";
    public const string Forbidden = "forbidden";
    public const string KeyIncorrect = "key_incorrect";
    public const string Network = "network";
    public const string SignatureInvalid = "signature_invalid";
    public const string Invalid = "invalid";
    public const string StoreFailed = "store_failed";
    public const string Unavailable = "unavailable";
    public const string RateLimited = "rate_limited";
}

/// <summary>Состояние вкладки обновлений. Коды ошибок — в <see cref="UpdateErrorCodes" />.</summary>
public static class UpdateStates
{
    /// <summary>
    /// States are camelCase; for example, NotPublished is "notPublished". "unknown" also appears as
    /// DeviceStates.Unknown, and "failed" as ConnectionStatus.Failed.
    /// </summary>
    public const string Unknown = "unknown";
    public const string UpToDate = "upToDate";
    public const string NotPublished = "notPublished";
    public const string Checking = "checking";
    public const string Available = "available";
    public const string Downloading = "downloading";
    public const string Installing = "installing";
    public const string Failed = "failed";
}

/// <summary>Коды <see cref="UpdateStatus.ErrorCode" />.</summary>
public static class UpdateErrorCodes
{
    /// <summary>
    /// Every code carries the update_ prefix, which keeps it distinct from IpcErrorCodes:
    /// PackageInvalid is "update_package_invalid" here but "package_invalid" there.
    /// </summary>
    public const string SourceUnreachable = "update_source_unreachable";
    public const string ManifestInvalid = "update_manifest_invalid";
    public const string ManifestExpired = "update_manifest_expired";
    public const string ManifestRolledBack = "update_manifest_rolled_back";
    public const string KeyMissing = "update_key_missing";
    public const string DownloadFailed = "update_download_failed";
    public const string PackageInvalid = "update_package_invalid";
    public const string SignatureInvalid = "update_signature_invalid";
    public const string PackageForeign = "update_package_foreign";
    public const string ProductUnknown = "update_product_unknown";
    public const string LaunchFailed = "update_launch_failed";
    public const string InstallFailed = "update_install_failed";
    public const string NotSupported = "update_not_supported";
}

/// <summary>Состояния устройства, сообщаемые сервером.</summary>
public static class DeviceStates
{
    /// <summary>
    /// Device states are lowercase and share a text with UpdateStates only on "unknown".
    /// </summary>
    public const string Active = "active";
    public const string Suspended = "suspended";
    public const string Revoked = "revoked";
    public const string Unknown = "unknown";
}
