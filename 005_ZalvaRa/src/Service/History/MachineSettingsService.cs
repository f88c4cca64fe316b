using System.Security;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Platform.Windows.Sessions;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Ipc;
using ZalvaRa.Service.Policy;

namespace ZalvaRa.Service.History;

/// <summary>
/// The machine preferences: the VPN opened at the logon, and the last connection used so that it
/// is the one that is reopened.
/// These preferences belong to the machine and not to the person: they are in the machine's
/// protected folder.
/// The locking by the policy: the value imposed replaces the one that is stored, and a request
/// that contradicts it is refused rather than ignored.
/// The last connection is recorded automatically, without anyone to ask: it is recorded only if
/// it has changed.
/// </summary>
public sealed partial class MachineSettingsService : IDisposable
{
    public const string FileName = "settings.json";

    /// <summary>
    /// 16 KiB: a larger file is treated as damaged and reset, never parsed.
    /// </summary>
    private const int MaxFileBytes = 16 * 1024;
    private const int MaxTextLength = 256;

    private readonly ProtectedJsonFile<MachineSettingsDocument> _file;
    private readonly IStartupRegistration _startup;
    private readonly IDevicePolicyProvider _devicePolicy;
    private readonly ITunnelPolicyProvider _tunnelPolicy;
    private readonly ILogger<MachineSettingsService> _logger;
    /// <summary>
    /// Serializes the cache load and every read-modify-write, so two concurrent changes cannot
    /// overwrite each other's field.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cached after the first read; only ChangeAsync replaces it, and only after the write
    /// succeeded.
    /// </summary>
    private MachineSettingsDocument? _document;

    public MachineSettingsService(
        IProtectedFileSystem fileSystem,
        string folder,
        IStartupRegistration startup,
        IDevicePolicyProvider devicePolicy,
        ITunnelPolicyProvider tunnelPolicy,
        ILogger<MachineSettingsService> logger)
    {
        ArgumentNullException.ThrowIfNull(startup);
        ArgumentNullException.ThrowIfNull(devicePolicy);
        ArgumentNullException.ThrowIfNull(tunnelPolicy);
        ArgumentNullException.ThrowIfNull(logger);
        _startup = startup;
        _devicePolicy = devicePolicy;
        _tunnelPolicy = tunnelPolicy;
        _logger = logger;
        _file = new ProtectedJsonFile<MachineSettingsDocument>(
            fileSystem,
            folder,
            FileName,
            MaxFileBytes,
            HistoryJsonContext.Default.MachineSettingsDocument,
            static () => new MachineSettingsDocument(),
            IsValid,
            logger);
    }

    public string FilePath => _file.FilePath;

    /// <summary>
    /// The VPN opened at the logon, when the device policy imposes one: the request is refused and
    /// the setting of the machine policy is the one in force.
    /// </summary>
    public bool? ImposedAutoConnect()
    {
        var features = _devicePolicy.Current.EnabledFeatures;
        // A policy without the "auto_connect" entry, or with no feature map at all, imposes
        // nothing.
        return features is not null && features.TryGetValue("auto_connect", out var imposed)
            ? imposed
            : null;
    }

    /// <summary>
    /// The start of the application at the logon, when the policy of the connections imposes
    /// one: shared by all the connections, so it is read in the installation part of the policy.
    /// </summary>
    public bool? ImposedStartWithWindows()
    {
        var installation = _tunnelPolicy.Current.Policy.Installation;
        // Only a forced autostart locks the setting; an unforced one is left to the user.
        return installation.Autostart is { Forced: true } autostart ? autostart.Value : null;
    }

    public async Task<MachineSettings> GetAsync(IpcPeer peer, CancellationToken cancellationToken)
    {
        var document = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // An imposed value replaces the stored one and locks the setting.
        var imposedConnect = ImposedAutoConnect();
        var imposedStart = ImposedStartWithWindows();
        return new MachineSettings
        {
            AutoConnect = imposedConnect ?? document.AutoConnect,
            AutoConnectLocked = imposedConnect is not null,
            StartWithWindows = imposedStart ?? ReadStartup(),
            StartWithWindowsLocked = imposedStart is not null,
            LastTunnelId = document.LastTunnelId,
            LastTunnelName = document.LastTunnelName,
            CanChange = CallerAuthorization.Can("edit", peer, _devicePolicy.Current, _tunnelPolicy.Current.Policy),
        };
    }

    /// <summary>
    /// Records the preferences asked by the user.
    /// The caller needs the right to edit, and the right to connect when it turns on the opening
    /// at logon.
    /// A value imposed by the policy is not stored even when it is echoed back unchanged: the
    /// request is refused as soon as it tries to change it.
    /// </summary>
    /// <returns>The reason of the refusal, or <c>null</c> when the settings have been recorded.</returns>
    public async Task<string?> SaveAsync(SaveSettingsRequest request, IpcPeer peer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(peer);

        // The right to edit is checked before anything else, so a caller without it learns nothing
        // about locks.
        var forbidden = CallerAuthorization.Check("edit", peer, _devicePolicy.Current, _tunnelPolicy.Current.Policy);
        if (forbidden is not null)
        {
            return forbidden;
        }

        // The right to connect is checked only when the opening at logon is turned on.
        if (request.AutoConnect == true)
        {
            var connect = CallerAuthorization.Check("connect", peer, _devicePolicy.Current, _tunnelPolicy.Current.Policy);
            if (connect is not null)
            {
                return connect;
            }
        }

        // An imposed value refuses the request only when the request asks for another one: a
        // client that sends the imposed value back unchanged is accepted.
        if (request.AutoConnect is { } askedConnect && ImposedAutoConnect() is { } imposedConnect && askedConnect != imposedConnect ||
            request.StartWithWindows is { } askedStart && ImposedStartWithWindows() is { } imposedStart && askedStart != imposedStart)
        {
            return "setting_locked";
        }

        // An imposed value is never written to the startup registration, even when the request
        // repeats it.
        if (request.StartWithWindows is { } startWithWindows && ImposedStartWithWindows() is null)
        {
            // The registration is touched only when it differs, so an unchanged request performs
            // no write.
            if (ReadStartup() != startWithWindows)
            {
                try
                {
                    // Applied before AutoConnect: when this fails the request stops and the file
                    // is left as it was.
                    _startup.SetEnabled(startWithWindows);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
                {
                    LogStartupUnwritable(_logger, exception.GetType().Name);
                    return "internal_error";
                }
            }
        }

        // When the startup change succeeded but this write fails, the startup change stays in
        // place and the caller still gets "internal_error".
        if (request.AutoConnect is { } autoConnect && ImposedAutoConnect() is null)
        {
            if (!await ChangeAsync(document => document with { AutoConnect = autoConnect }, cancellationToken).ConfigureAwait(false))
            {
                return "internal_error";
            }
        }

        // Only the process id and the asked values are logged, not the caller's identity beyond
        // that.
        LogSaved(_logger, peer.ProcessId, request.AutoConnect, request.StartWithWindows);
        return null;
    }

    /// <summary>
    /// Records the last connection opened: it is the one reopened at the logon.
    /// </summary>
    public async Task RecordLastTunnelAsync(string tunnelId, string tunnelName, CancellationToken cancellationToken)
    {
        // Loaded and compared outside the gate; ChangeAsync reloads under the gate, so a race only
        // costs a redundant write.
        var current = await LoadAsync(cancellationToken).ConfigureAwait(false);

        // Recorded only when it changes: a connection being established again under the same
        // identifier writes no file.
        if (string.Equals(current.LastTunnelId, tunnelId, StringComparison.Ordinal) &&
            string.Equals(current.LastTunnelName, tunnelName, StringComparison.Ordinal))
        {
            return;
        }

        // A failed write is ignored here: the cache keeps the old connection and the next opening
        // tries again.
        await ChangeAsync(
                document => document with { LastTunnelId = tunnelId, LastTunnelName = tunnelName },
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>The connection to reopen at the logon, when the VPN is opened then.</summary>
    public async Task<string?> AutoConnectTargetAsync(CancellationToken cancellationToken)
    {
        var document = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // The policy value wins over the stored one, so a locked "off" suppresses reconnection
        // even when the file says on.
        var autoConnect = ImposedAutoConnect() ?? document.AutoConnect;
        return autoConnect ? document.LastTunnelId : null;
    }

    /// <summary>
    /// Whether the application starts at the logon: read from the startup registration rather
    /// than from the file, and off when it cannot be read.
    /// </summary>
    private bool ReadStartup()
    {
        try
        {
            return _startup.IsEnabled();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            LogStartupUnreadable(_logger, exception.GetType().Name);
            // Reported as off, so an unreadable registration makes a request for "on" try to write
            // it.
            return false;
        }
    }

    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// Whether a document can be kept: otherwise the file is reset rather than applied.
    /// </summary>
    internal static bool IsValid(MachineSettingsDocument document) =>
        document.Version == MachineSettingsDocument.CurrentVersion &&
        (document.LastTunnelId is null || TunnelName.IsValid(document.LastTunnelId)) &&
        (document.LastTunnelName is null || document.LastTunnelName.Length <= MaxTextLength);

    private async Task<bool> ChangeAsync(
        Func<MachineSettingsDocument, MachineSettingsDocument> change,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The change is applied to the document loaded under the same gate hold, which is why
            // LoadCoreAsync, not LoadAsync, is called here.
            var updated = change(await LoadCoreAsync(cancellationToken).ConfigureAwait(false));
            if (!await _file.TryWriteAsync(updated, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }

            // The cache is updated only after the file write succeeded, so memory never shows a
            // value the disk lacks.
            _document = updated;
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<MachineSettingsDocument> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<MachineSettingsDocument> LoadCoreAsync(CancellationToken cancellationToken) =>
        _document ??= await _file.ReadAsync(cancellationToken).ConfigureAwait(false);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message =
            "Machine settings changed by process {ProcessId} (connection at logon: {AutoConnect}, start at logon: {StartWithWindows}).")]
    private static partial void LogSaved(ILogger logger, int processId, bool? autoConnect, bool? startWithWindows);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "The start of the application at logon cannot be changed ({ExceptionType}).")]
    private static partial void LogStartupUnwritable(ILogger logger, string exceptionType);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The start of the application at logon cannot be read ({ExceptionType}).")]
    private static partial void LogStartupUnreadable(ILogger logger, string exceptionType);
}
