using System.Security.Cryptography;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Crypto;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Service.Diagnostics;
using ZalvaRa.Service.Updates;
using ZalvaRa.Service.Device;
using ZalvaRa.Service.History;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Profile;
using ZalvaRa.Service.Setup;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Service.Ipc;

/// <summary>
/// Answers every request the GUI can send the Service. The Service is the only party that reads or
/// writes tunnel files, so this is where authorization and validation both happen — the GUI has
/// already done what it can, which is not a substitute.
/// </summary>
public sealed partial class IpcRequestDispatcher(
    TunnelManager manager,
    ILocalTunnelStore store,
    IKeyPairGenerator keys,
    IDevicePolicyProvider policy,
    ITunnelPolicyProvider tunnelPolicy,
    StateBroadcaster broadcaster,
    ILogger<IpcRequestDispatcher> logger,
    PackageInstaller? packages = null,
    UpdateCoordinator? updates = null,
    ProfileService? profile = null,
    DiagnosticsService? diagnostics = null,
    DeviceLink? device = null,
    CallerFingerprint? callers = null,
    SessionHistory? sessions = null,
    EventJournal? journal = null,
    MachineSettingsService? settings = null,
    PackageTunnelRecord? packageTunnels = null) : IIpcRequestHandler, IDisposable
{
    private readonly TunnelCatalog _catalog = new(store);
    private readonly SemaphoreSlim _storeLock = new(1, 1);

    public async Task<IpcMessage> HandleAsync(
        IpcMessage request, IIpcConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(connection);

        var id = request.CorrelationId;
        // Only version 3 is accepted; the reply names the supported version so the client can tell
        // the protocols differ.
        if (request.ProtocolVersion != IpcProtocol.CurrentVersion)
        {
            return IpcMessages.Error(id, new IpcError
            {
                Code = "unsupported_version",
                SupportedVersion = IpcProtocol.CurrentVersion,
            });
        }

        var peer = connection.Peer;
        LogRequest(logger, request.Type, peer.ProcessId);

        // Everything this service does for its callers grants rights the caller does not hold, so a
        // caller that may not read is turned away before anything else happens.
        if (!CallerAuthorization.CanRead(peer))
        {
            return IpcMessages.Error(id, "forbidden");
        }

        // The deployed policy is reloaded before any rule is applied — not only when a tunnel is
        // connected — so every request decides by the policy as it stands.
        await tunnelPolicy.RefreshAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            return request.Type switch
            {
                "GetState" => State(id, peer),
                "Subscribe" => Subscribe(id, connection),
                "ListTunnels" => await ListAsync(id, cancellationToken).ConfigureAwait(false),
                "GetTunnel" => await GetAsync(request, peer, cancellationToken).ConfigureAwait(false),
                "SaveTunnel" => await SerializedAsync(() => SaveAsync(request, peer, cancellationToken), cancellationToken).ConfigureAwait(false),
                "ImportTunnel" => await SerializedAsync(() => ImportAsync(request, peer, cancellationToken), cancellationToken).ConfigureAwait(false),
                "ImportPackage" => await SerializedAsync(() => ImportPackageAsync(request, peer, cancellationToken), cancellationToken).ConfigureAwait(false),
                "VerifyPackage" => VerifyPackage(request, peer),
                "DeleteTunnel" => await SerializedAsync(() => DeleteAsync(request, peer, cancellationToken), cancellationToken).ConfigureAwait(false),
                "Connect" => await ConnectAsync(request, peer, cancellationToken).ConfigureAwait(false),
                "Disconnect" => await DisconnectAsync(id, peer, cancellationToken).ConfigureAwait(false),
                "GetUpdateStatus" => UpdateResult(id, updates?.Status),
                "CheckForUpdates" => UpdateResult(id, updates is null ? null : await updates.CheckNowAsync(cancellationToken).ConfigureAwait(false)),
                "InstallUpdate" => InstallUpdate(id, peer),
                "ImportInstallKey" => await ImportInstallKeyAsync(request, peer, cancellationToken).ConfigureAwait(false),
                "UpdateProfile" => await UpdateProfileAsync(id, peer, cancellationToken).ConfigureAwait(false),
                "ApplyProfileUpdate" => await SerializedAsync(() => ApplyProfileUpdateAsync(request, peer, cancellationToken), cancellationToken).ConfigureAwait(false),
                "SyncDevice" => SyncDevice(id, peer),
                "SendDiagnostics" => await SendDiagnosticsAsync(request, peer, cancellationToken).ConfigureAwait(false),
                "GetSessions" => await GetSessionsAsync(id, cancellationToken).ConfigureAwait(false),
                "GetEvents" => await GetEventsAsync(request, cancellationToken).ConfigureAwait(false),
                "GetSettings" => await GetSettingsAsync(id, peer, cancellationToken).ConfigureAwait(false),
                "SaveSettings" => await SaveSettingsAsync(request, peer, cancellationToken).ConfigureAwait(false),
                _ => IpcMessages.Error(id, "unknown_type"),
            };
        }
        catch (TunnelOperationException ex)
        {
            return IpcMessages.Error(id, ex.ErrorCode);
        }
        catch (InvalidDataException)
        {
            // A stored (or hand-edited) .conf that does not parse falls outside a rule's guarantees.
            LogStoreUnreadable(logger, request.Type);
            return IpcMessages.Error(id, "internal_error");
        }
    }

    public void Dispose() => _storeLock.Dispose();

    /// <summary>
    /// Runs store mutations one at a time: every save, import, delete, package install or profile
    /// change. One at a time is also what keeps SameConfiguration's full-file compare true.
    /// </summary>
    private async Task<T> SerializedAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken)
    {
        // The wait honours cancellation, but once the semaphore is held the operation always runs
        // to the end and the release in the finally block always follows, so a cancelled caller
        // never leaves the lock taken.
        await _storeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await operation().ConfigureAwait(false); }
        finally { _storeLock.Release(); }
    }

    /// <summary>
    /// The state message a connected peer may see. The caller is passed in because what is keyed to
    /// the caller must not reach another account.
    /// </summary>
    private IpcMessage State(int id, IpcPeer peer)
        => IpcMessages.Result(id, CreateState(manager.Snapshot, peer), IpcJsonContext.Default.ServiceState);

    /// <summary>
    /// Registers a connection for pushed state and answers with the current state. The reply is the
    /// baseline the connection is guaranteed to hold before any push can arrive.
    /// </summary>
    private IpcMessage Subscribe(int id, IIpcConnection connection)
    {
        // Subscription comes first, so a state change between the two lines is pushed and not
        // lost. The reply may then repeat it.
        broadcaster.Subscribe(connection);
        return State(id, connection.Peer);
    }

    private async Task<IpcMessage> ListAsync(int id, CancellationToken cancellationToken)
            => IpcMessages.Result(id, await BuildListAsync(cancellationToken).ConfigureAwait(false), IpcJsonContext.Default.TunnelList);

    private async Task<TunnelList> BuildListAsync(CancellationToken cancellationToken)
    {
        var entries = await _catalog.ListAsync(cancellationToken).ConfigureAwait(false);
        // One policy snapshot is taken for the whole list, so every entry's lock flag is decided
        // by the same policy.
        var tunnelPolicySnapshot = tunnelPolicy.Current.Policy;
        // The record is read once for all entries. When the host has no record, origins stays null
        // and IsFromPackage below is left unset.
        var origins = packageTunnels is null ? null : await packageTunnels.ReadAsync(cancellationToken).ConfigureAwait(false);
        return new TunnelList
        {
            Tunnels = entries.Select(entry =>
            {
                var locked = tunnelPolicySnapshot.IsLocked(entry.Id, entry.DisplayName);
                return new TunnelSummary
                {
                    Id = entry.Id,
                    DisplayName = entry.DisplayName,
                    IsActive = manager.IsActive(entry.Id),
                    IsLocked = locked,
                    // Only on a host that records them: a second host that does not know where its
                    // tunnels came from must not say it knows they did not come from a package.
                    IsFromPackage = packageTunnels is null ? null : PackageTunnelRecord.IsFromPackage(origins,
                        entry.Id, entry.DisplayName, locked),
                };
            }).ToList(),
        };
    }

    private async Task<IpcMessage> GetAsync(IpcMessage request, IpcPeer peer, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;
        if (!IpcMessages.TryReadPayload(request, IpcJsonContext.Default.TunnelIdRequest, out var payload))
        {
            return IpcMessages.Error(id, "invalid_request");
        }

        using var tunnel = await LoadAsync(payload.Id, cancellationToken).ConfigureAwait(false);
        if (tunnel is null)
        {
            return IpcMessages.Error(id, "not_found");
        }

        var core = tunnelPolicy.Current.Policy;
        // Credentials are included only for a caller holding the viewDetails right; everyone else
        // gets the details without them.
        var viewCredentials = CallerAuthorization.Can("viewDetails", peer, policy.Current, core);
        var details = TunnelRequestMapper.ToDetails(tunnel, manager.IsActive(tunnel.Name),
            core.IsLocked(tunnel.Name, tunnel.EffectiveDisplayName), keys, viewCredentials);
        return IpcMessages.Result(id, details, IpcJsonContext.Default.TunnelDetails);
    }

    private async Task<IpcMessage> SaveAsync(IpcMessage request, IpcPeer peer, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;
        if (!IpcMessages.TryReadPayload(request, IpcJsonContext.Default.SaveTunnelRequest, out var payload)
            || HasNullEntries(payload))
        {
            // A missing list or a null entry inside one is not a blank value left unset; it is
            // rejected rather than silently turned into something else.
            return IpcMessages.Error(id, "invalid_request");
        }

        var core = tunnelPolicy.Current.Policy;
        var editing = payload.Id is not null;
        if (!editing)
        {
            // Checked before the payload is validated: a caller who may not add must not get the
            // validator working for it.
            var addDenial = CallerAuthorization.Check("add", peer, policy.Current, core);
            if (addDenial is not null)
            {
                return IpcMessages.Error(id, addDenial);
            }
        }

        using var existing = editing ? await LoadAsync(payload.Id!, cancellationToken).ConfigureAwait(false) : null;
        // A missing tunnel answers with the caller's edit denial if there is one, and "not_found"
        // otherwise. So a caller without the edit right gets the same reply whether the id exists
        // or not.
        if (editing && existing is null)
        {
            // A denial where the caller could name the id would tell them which identifiers exist on
            // this computer — so without the edit right there is nothing to name on that account, and
            // every outcome is the same it gives for one that does not exist.
            return IpcMessages.Error(id, CallerAuthorization.Check("edit", peer, policy.Current, core) ?? "not_found");
        }
        // An existing tunnel is checked against its own id and display name, because a per-tunnel
        // rule can deny an edit that the general edit right allows.
        if (existing is not null)
        {
            var editDenial = CallerAuthorization.CheckTunnel("edit", peer, policy.Current, core,
                existing.Name, existing.EffectiveDisplayName);
            if (editDenial is not null)
            {
                return IpcMessages.Error(id, editDenial);
            }
        }

        // Display names identify tunnels to people — the device policy and the imports both go by
        // it — so two tunnels must not share one.
        if (await DisplayNameTakenAsync(payload.DisplayName, existing?.Name, cancellationToken).ConfigureAwait(false))
        {
            return ValidationError(id, [new ValidationIssue { Field = "displayName", Code = "Tunnel_DisplayNameDuplicate" }]);
        }

        // A new tunnel gets its id from its display name. An edited tunnel keeps its stored id,
        // even when the display name changes.
        var tunnelId = existing?.Name ?? await _catalog.NewIdAsync(payload.DisplayName, cancellationToken).ConfigureAwait(false);
        var tunnel = TunnelRequestMapper.FromSaveRequest(payload, tunnelId, existing, out var issues);
        if (tunnel is null)
        {
            return ValidationError(id, issues);
        }

        try
        {
            // Computed before the save, while the stored file still holds the old text. A save
            // that leaves every written byte the same keeps the tunnel's "from a package" record;
            // any real change drops it.
            var unchanged = existing is not null && SameConfiguration(existing, tunnel);
            await store.SaveAsync(tunnel, cancellationToken).ConfigureAwait(false);
            if (!unchanged)
            {
                await ForgetPackageTunnelAsync(tunnel.Name).ConfigureAwait(false);
            }
            // An active tunnel keeps running on what it connected with; its tray item and the
            // list must say the same name the file now does, or a restart would change them both.
            manager.Renamed(tunnel.Name, tunnel.EffectiveDisplayName);
            LogSaved(logger, tunnel.Name, peer.ProcessId);

            var lockNow = core.IsLocked(tunnel.Name, tunnel.EffectiveDisplayName);
            // The caller who saved gets its secrets back only under the same viewDetails rule that
            // GetTunnel uses.
            var saveSecrets = CallerAuthorization.Can("viewDetails", peer, policy.Current, core);
            var saved = TunnelRequestMapper.ToDetails(tunnel, manager.IsActive(tunnel.Name), lockNow, keys, saveSecrets);
            return IpcMessages.Result(id, saved, IpcJsonContext.Default.TunnelDetails);
        }
        finally
        {
            tunnel.Dispose();
        }
    }

    private async Task<IpcMessage> ImportAsync(IpcMessage request, IpcPeer peer, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;
        var core = tunnelPolicy.Current.Policy;
        var importDenial = CallerAuthorization.Check("import", peer, policy.Current, core);
        if (importDenial is not null)
        {
            return IpcMessages.Error(id, importDenial);
        }
        if (!IpcMessages.TryReadPayload(request, IpcJsonContext.Default.ImportTunnelRequest, out var payload))
        {
            return IpcMessages.Error(id, "invalid_request");
        }

        // An import goes by display name: a tunnel already carrying it is replaced only when the
        // caller asks for it, and only where the caller may edit that tunnel.
        var existing = await _catalog.FindByDisplayNameAsync(payload.DisplayName, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            if (!payload.Overwrite)
            {
                return IpcMessages.Error(id, "already_exists");
            }
            var editDenial = CallerAuthorization.CheckTunnel("edit", peer, policy.Current, core,
                existing.Id, existing.DisplayName);
            if (editDenial is not null)
            {
                return IpcMessages.Error(id, editDenial);
            }
        }

        // Overwriting reuses the id of the tunnel it replaces, so the new file takes the place of
        // the old one and does not sit beside it.
        var tunnelId = existing?.Id ?? await _catalog.NewIdAsync(payload.DisplayName, cancellationToken).ConfigureAwait(false);
        var tunnel = TunnelRequestMapper.FromImportRequest(payload, tunnelId, out var warnings);
        if (tunnel is null)
        {
            return ValidationError(id, warnings);
        }

        try
        {
            await store.SaveAsync(tunnel, cancellationToken).ConfigureAwait(false);
            // An import always drops the package record. Unlike a save, it never checks whether
            // the content stayed the same.
            await ForgetPackageTunnelAsync(tunnel.Name).ConfigureAwait(false);
            manager.Renamed(tunnel.Name, tunnel.EffectiveDisplayName);
            LogImported(logger, tunnel.Name, peer.ProcessId, warnings.Count);

            var viewCredentials = CallerAuthorization.Can("viewDetails", peer, policy.Current, core);
            var imported = TunnelRequestMapper.ToDetails(tunnel, manager.IsActive(tunnel.Name),
                core.IsLocked(tunnel.Name, tunnel.EffectiveDisplayName), keys, viewCredentials)
                with { Warnings = warnings.Count == 0 ? null : warnings };
            return IpcMessages.Result(id, imported, IpcJsonContext.Default.TunnelDetails);
        }
        finally
        {
            tunnel.Dispose();
        }
    }

    private async Task<IpcMessage> DeleteAsync(IpcMessage request, IpcPeer peer, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;
        var core = tunnelPolicy.Current.Policy;
        if (!IpcMessages.TryReadPayload(request, IpcJsonContext.Default.TunnelIdRequest, out var payload))
        {
            return IpcMessages.Error(id, "invalid_request");
        }
        // The general delete right is checked here, and the per-tunnel rule is checked below once
        // the tunnel has been found. A missing id answers "not_found" only after the general check
        // has passed.
        var deleteDenial = CallerAuthorization.Check("delete", peer, policy.Current, core);
        if (deleteDenial is not null)
        {
            return IpcMessages.Error(id, deleteDenial);
        }

        var entries = await _catalog.ListAsync(cancellationToken).ConfigureAwait(false);
        // Ids are matched without regard to case, the same way DisplayNameTakenAsync compares
        // them.
        var entry = entries.FirstOrDefault(candidate => string.Equals(candidate.Id, payload.Id, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            return IpcMessages.Error(id, "not_found");
        }
        var tunnelDenial = CallerAuthorization.CheckTunnel("delete", peer, policy.Current, core, entry.Id, entry.DisplayName);
        if (tunnelDenial is not null)
        {
            return IpcMessages.Error(id, tunnelDenial);
        }

        // A tunnel is not deleted out from under its own connection.
        if (manager.IsActive(entry.Id))
        {
            // The manager holds at most one connection, since Disconnect takes no id. So
            // disconnecting here ends exactly the connection that was using this tunnel.
            await manager.DisconnectAsync("user", cancellationToken).ConfigureAwait(false);
        }
        await store.DeleteAsync(entry.Id, cancellationToken).ConfigureAwait(false);
        // This runs after the file is gone, so a failure to update the record is logged and never
        // undoes the delete.
        await ForgetPackageTunnelAsync(entry.Id).ConfigureAwait(false);
        LogDeleted(logger, entry.Id, peer.ProcessId);

        return IpcMessages.Result(id, await BuildListAsync(cancellationToken).ConfigureAwait(false), IpcJsonContext.Default.TunnelList);
    }

    private static bool SameConfiguration(TunnelConfiguration existing, TunnelConfiguration saved)
    {
        byte[]? existingWrite = null, savedWrite = null;
        try
        {
            existingWrite = ConfWriter.WriteUtf8(existing);
            savedWrite = ConfWriter.WriteUtf8(saved);
            // The written files hold keys, so they are compared in constant time and both buffers
            // are zeroed in the finally block, even when the writer throws partway.
            return CryptographicOperations.FixedTimeEquals(existingWrite, savedWrite);
        }
        catch (ArgumentException)
        {
            // A value that will not serialize is one the save that follows it will reject.
            return false;
        }
        finally
        {
            // Either buffer may still be null when the writer threw; ZeroMemory is given the span
            // of a null array, which is empty, so nothing is cleared and nothing throws.
            CryptographicOperations.ZeroMemory(existingWrite);
            CryptographicOperations.ZeroMemory(savedWrite);
        }
    }

    /// <summary>
    /// Drops a tunnel's "from a package" record — only on a change that takes it out of being one, and best effort.
    /// </summary>
    private async Task ForgetPackageTunnelAsync(string id)
    {
        if (packageTunnels is null)
        {
            return;
        }
        try
        {
            // CancellationToken.None is used because the store change has already happened.
            // Cancelling now would leave a record that disagrees with the files.
            await packageTunnels.RemoveAsync(id, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort — but not silent: if this goes unnoticed the UI keeps calling a tunnel
            // off-limits that no package brought here.
            LogPackageRecordFailed(logger, ex.GetType().Name, ex.HResult);
        }
    }

    private async Task<IpcMessage> ConnectAsync(IpcMessage request, IpcPeer peer, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;

        var connectDenial = CallerAuthorization.Check("connect", peer, policy.Current, tunnelPolicy.Current.Policy);
        if (connectDenial is not null)
        {
            return IpcMessages.Error(id, connectDenial);
        }
        if (!IpcMessages.TryReadPayload(request, IpcJsonContext.Default.TunnelIdRequest, out var payload))
        {
            return IpcMessages.Error(id, "invalid_request");
        }
        // A malformed id is answered as "not_found", as LoadAsync does, so a path-like or invalid
        // name never reaches the manager.
        if (!TunnelName.IsValid(payload.Id))
        {
            return IpcMessages.Error(id, "not_found");
        }

        var state = await manager.ConnectAsync(payload.Id, cancellationToken).ConfigureAwait(false);
        return IpcMessages.Result(id, CreateState(state, peer), IpcJsonContext.Default.ServiceState);
    }

    private async Task<IpcMessage> DisconnectAsync(int id, IpcPeer peer, CancellationToken cancellationToken)
    {
        var disconnectDenial = CallerAuthorization.Check("disconnect", peer, policy.Current, tunnelPolicy.Current.Policy);
        if (disconnectDenial is not null)
        {
            return IpcMessages.Error(id, disconnectDenial);
        }

        var state = await manager.DisconnectAsync("user", cancellationToken).ConfigureAwait(false);
        return IpcMessages.Result(id, CreateState(state, peer), IpcJsonContext.Default.ServiceState);
    }

    private async Task<IpcMessage> GetSessionsAsync(int id, CancellationToken cancellationToken)
        => sessions is null
        ? IpcMessages.Error(id, "unknown_type")
        : IpcMessages.Result(id, await sessions.ListAsync(cancellationToken).ConfigureAwait(false), IpcJsonContext.Default.SessionList);

    private async Task<IpcMessage> GetEventsAsync(IpcMessage request, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;
        if (journal is null)
        {
            return IpcMessages.Error(id, "unknown_type");
        }
        if (!IpcMessages.TryReadPayload(request, IpcJsonContext.Default.EventListRequest, out var payload)
            || payload.Limit is < 1 or > EventListRequest.MaxLimit || payload.BeforeSequence is < 1)
        {
            return IpcMessages.Error(id, "invalid_request");
        }
        var page = await journal.PageAsync(payload.BeforeSequence, payload.Limit ?? EventListRequest.MaxLimit, cancellationToken).ConfigureAwait(false);
        return IpcMessages.Result(id, page, IpcJsonContext.Default.EventList);
    }

    private async Task<IpcMessage> GetSettingsAsync(int id, IpcPeer peer, CancellationToken cancellationToken)
        => settings is null
        ? IpcMessages.Error(id, "unknown_type")
        : IpcMessages.Result(id, await settings.GetAsync(peer, cancellationToken).ConfigureAwait(false), IpcJsonContext.Default.MachineSettings);

    private async Task<IpcMessage> SaveSettingsAsync(IpcMessage request, IpcPeer peer, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;
        if (settings is null)
        {
            return IpcMessages.Error(id, "unknown_type");
        }
        // Machine settings are guarded by the same "edit" right as tunnels, and the check happens
        // before the payload is read.
        if (CallerAuthorization.Check("edit", peer, policy.Current, tunnelPolicy.Current.Policy) is { } denied)
        {
            return IpcMessages.Error(id, denied);
        }
        if (!IpcMessages.TryReadPayload(request, IpcJsonContext.Default.SaveSettingsRequest, out var payload))
        {
            return IpcMessages.Error(id, "invalid_request");
        }
        var error = await settings.SaveAsync(payload, peer, cancellationToken).ConfigureAwait(false);
        if (error is not null)
        {
            return IpcMessages.Error(id, error);
        }
        // The reply is read back after the save, so the caller sees what the service actually
        // stored and not what it sent.
        return IpcMessages.Result(id, await settings.GetAsync(peer, cancellationToken).ConfigureAwait(false), IpcJsonContext.Default.MachineSettings);
    }

    // --- shared helpers ------------------------------------------------------

    private static IpcMessage UpdateResult(int id, ZalvaRa.Ipc.Messages.UpdateStatus? status)
        => status is null ? IpcMessages.Error(id, "unknown_type")
                          : IpcMessages.Result(id, status, IpcJsonContext.Default.UpdateStatus);

    private IpcMessage InstallUpdate(int id, IpcPeer peer)
    {
        if (updates is null) return IpcMessages.Error(id, "unknown_type");
        LogInstallRequested(logger, peer.ProcessId);
        return UpdateResult(id, updates.RequestInstall());
    }

    // --- package handling -----------------------------------------------------

    private IpcMessage? CheckPackageCaller(IpcMessage request, IpcPeer peer, out PackageRequest payload)
    {
        payload = default!;
        // One rule, from the caller's own process, for verifying and importing alike: verification
        // lists every tunnel a package would create.
        if (!peer.IsAdministrator)
        {
            return IpcMessages.Error(request.CorrelationId, "forbidden");
        }
        if (packages is null)
        {
            return IpcMessages.Error(request.CorrelationId, "unknown_type");
        }
        return IpcMessages.TryReadPayload(request, IpcJsonContext.Default.PackageRequest, out payload)
            ? null
            : IpcMessages.Error(request.CorrelationId, "invalid_request");
    }

    /// <summary>Imports an install key into the profile; the same call recovers a lost device link.</summary>
    private async Task<IpcMessage> ImportInstallKeyAsync(IpcMessage request, IpcPeer peer, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;
        if (profile is null)
            return IpcMessages.Error(id, "unknown_type");

        // An install key is a registration identity.
        var denied = CallerAuthorization.Check("import", peer, policy.Current, tunnelPolicy.Current.Policy);
        // …but the same call is the recovery for a lost registration, which a caller with the
        // profile update right may perform.
        if (denied is not null &&
            !(device is not null && device.IsLinkLost()
              && tunnelPolicy.Current.Resolved.Error is null
              && CallerAuthorization.Can("profileUpdate", peer, policy.Current, tunnelPolicy.Current.Policy)))
            return IpcMessages.Error(id, denied);
        if (!IpcMessages.TryReadPayload(request, IpcJsonContext.Default.InstallKeyRequest, out var payload))
            return IpcMessages.Error(id, "invalid_request");
        // The flag tells the profile service this import got through only as link recovery and not
        // by the import right. The service receives the serializer and not the lock itself, so it
        // decides which part runs under the lock.
        var result = await profile.ImportAsync(payload.Key, cancellationToken,
            denied is not null,
            peer.UserId,
            // Serialised with the tunnel mutations: two imports started together must not both
            // change the profile at once.
            operation => SerializedAsync(operation, cancellationToken)).ConfigureAwait(false);
        // The caller is resolved from the peer's user id; when no fingerprint service is
        // configured the log shows "-".
        LogProfile(logger, request.Type, peer.ProcessId, await CallerOfAsync(peer, cancellationToken).ConfigureAwait(false), result.Outcome);
        // Every profile operation publishes, even a failed one, so subscribers see the outcome the
        // same way the caller does.
        broadcaster.Publish();
        return IpcMessages.Result(id, result, IpcJsonContext.Default.ProfileResult);
    }

    private async Task<string> CallerOfAsync(IpcPeer peer, CancellationToken cancellationToken)
        => callers is null ? "-" : await callers.OfAsync(peer.UserId, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Whether the caller may recover a lost device link: the link is lost, the deployed policy
    /// resolved without error, and the caller holds the profile update right.
    /// </summary>
    private bool CanRecoverLink(IpcPeer peer)
        => device?.IsLinkLost() == true
           && tunnelPolicy.Current.Resolved.Error is null
           && CallerAuthorization.Can("profileUpdate", peer, policy.Current, tunnelPolicy.Current.Policy);

    private async Task<IpcMessage> UpdateProfileAsync(int id, IpcPeer peer, CancellationToken cancellationToken)
    {
        if (profile is null)
            return IpcMessages.Error(id, "unknown_type");
        var denial = CallerAuthorization.Check("profileUpdate", peer, policy.Current, tunnelPolicy.Current.Policy);
        if (denial is not null)
            return IpcMessages.Error(id, denial);
        var result = await profile.UpdateAsync(cancellationToken).ConfigureAwait(false);
        // The key prompt is offered only to a caller who could act on it: by the import right, or
        // by recovering a lost link.
        result = result with
        {
            OfferKey = result.OfferKey
                       && (CallerAuthorization.Can("import", peer, policy.Current, tunnelPolicy.Current.Policy)
                           || CanRecoverLink(peer)),
        };
        LogProfile(logger, "UpdateProfile", peer.ProcessId, await CallerOfAsync(peer, cancellationToken).ConfigureAwait(false), result.Outcome);
        broadcaster.Publish();
        return IpcMessages.Result(id, result, IpcJsonContext.Default.ProfileResult);
    }

    /// <summary>
    /// Installs a prepared profile change, serialized with the other tunnel-store mutations.
    /// </summary>
    private async Task<IpcMessage> ApplyProfileUpdateAsync(IpcMessage request, IpcPeer peer, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;
        if (profile is null)
            return IpcMessages.Error(id, "unknown_type");
        var denial = CallerAuthorization.Check("profileUpdate", peer, policy.Current, tunnelPolicy.Current.Policy);
        if (denial is not null)
            return IpcMessages.Error(id, denial);
        if (!IpcMessages.TryReadPayload(request, IpcJsonContext.Default.ApplyProfileUpdateRequest, out var payload))
            return IpcMessages.Error(id, "invalid_request");
        var result = await profile.ApplyPendingAsync(payload, cancellationToken,
            CallerAuthorization.Can("import", peer, policy.Current, tunnelPolicy.Current.Policy)).ConfigureAwait(false);
        LogProfile(logger, request.Type, peer.ProcessId, await CallerOfAsync(peer, cancellationToken).ConfigureAwait(false), result.Outcome);
        broadcaster.Publish();
        return IpcMessages.Result(id, result, IpcJsonContext.Default.ProfileResult);
    }

    private IpcMessage SyncDevice(int id, IpcPeer peer)
    {
        // No device link on a build that never enrolls — the request is answered like an unknown
        // type, which is also exactly what an older service would answer a newer GUI.
        if (device is null)
            return IpcMessages.Error(id, "unknown_type");
        // Asks the link to sync and answers with the current state.
        device.RequestSync();
        // RequestSync only asks for a sync, so the state returned may be from before the sync
        // finishes.
        return State(id, peer);
    }

    private async Task<IpcMessage> SendDiagnosticsAsync(IpcMessage request, IpcPeer peer, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;
        // A host without a diagnostics service has nothing to send the report to.
        if (diagnostics is null)
            return IpcMessages.Error(id, "unknown_type");
        // Only principals who may act on this host may push a report about it.
        var denial = CallerAuthorization.Check("diagnostics", peer, policy.Current, tunnelPolicy.Current.Policy);
        if (denial is not null)
            return IpcMessages.Error(id, denial);
        if (!IpcMessages.TryReadPayload(request, IpcJsonContext.Default.DiagnosticsRequest, out var payload))
            return IpcMessages.Error(id, "invalid_request");

        // The report carries the connection status and where the deployed policy came from,
        // including any error resolving it.
        var tunnelPolicySnapshot = tunnelPolicy.Current;
        var summary = diagnostics.Summary(manager.Snapshot.Status, tunnelPolicySnapshot.Resolved.Source,
            tunnelPolicySnapshot.Resolved.Error);
        var receipt = await diagnostics.SendAsync(payload, summary, peer.UserId, cancellationToken).ConfigureAwait(false);
        return IpcMessages.Result(id, receipt, IpcJsonContext.Default.DiagnosticsReceipt);
    }

    private IpcMessage VerifyPackage(IpcMessage request, IpcPeer peer)
    {
        var denial = CheckPackageCaller(request, peer, out var payload);
        if (denial is not null) return denial;
        // The denial check has already returned when packages is null, so the null-forgiving
        // operator holds here.
        var result = packages!.Verify(payload.Package, payload.AllowUnsigned);
        return result.Succeeded
            ? IpcMessages.Result(request.CorrelationId, result.Report, IpcJsonContext.Default.PackageReport)
            : PackageError(request.CorrelationId, result);
    }

    private async Task<IpcMessage> ImportPackageAsync(IpcMessage request, IpcPeer peer, CancellationToken cancellationToken)
    {
        var denial = CheckPackageCaller(request, peer, out var payload);
        if (denial is not null) return denial;

        // Installing runs under the store lock because the dispatcher routes ImportPackage through
        // SerializedAsync. The progress callback does nothing.
        var result = await packages!.InstallAsync(payload.Package, payload.AllowUnsigned, _ => Task.CompletedTask, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return PackageError(request.CorrelationId, result);
        }

        LogPackageImported(logger, peer.ProcessId, result.Report!.Tunnels.Count);

        // Connect the one tunnel the publisher marked Establish now the deployed policy has
        // reloaded. Best effort only: the import already succeeded, and a connect that fails
        // — or finds another tunnel already active — must not turn it into a failure.
        tunnelPolicy.Invalidate();
        await tunnelPolicy.RefreshAsync(cancellationToken).ConfigureAwait(false);
        var toConnect = result.ConnectId;
        // The automatic connect is skipped when any tunnel is already active, so an import never
        // replaces a connection the user chose.
        if (toConnect is not null && !manager.Snapshot.HasActiveTunnel)
        {
            try
            {
                await manager.ConnectAsync(toConnect, cancellationToken).ConfigureAwait(false);
            }
            catch (TunnelOperationException ex)
            {
                LogPackageConnectFailed(logger, toConnect, ex.ErrorCode);
            }
        }

        return IpcMessages.Result(request.CorrelationId, result.Report, IpcJsonContext.Default.PackageReport);
    }

    private static IpcMessage PackageError(int id, PackageInstallResult result)
    {
        List<ValidationIssue> issues =
        [
            // The reason first, under a code of their own: "package_invalid" on its own tells the
            // operator nothing, and they only see the first code. Then each offending item.
            new() { Field = "package", Code = result.Error ?? "package_invalid" },
            .. result.Issues.Select(item => new ValidationIssue { Field = item.Path, Code = item.Code }),
        ];
        return IpcMessages.Error(id, new IpcError { Code = "package_invalid", Issues = issues });
    }

    private ServiceState CreateState(ZalvaRa.Service.Tunnels.ConnectionSnapshot snapshot, IpcPeer peer) =>
        ServiceStateFactory.Create(
            snapshot,
            peer,
            policy.Current,
            tunnelPolicy.Current,
            updates?.Status,
            profile?.HasKey() ?? false,
            device?.HasToken() ?? false,
            device?.Status(snapshot),
            device?.IsLinkLost() ?? false);

    private async Task<TunnelConfiguration?> LoadAsync(string tunnelId, CancellationToken cancellationToken)
        => TunnelName.IsValid(tunnelId) ? await store.TryLoadAsync(tunnelId, cancellationToken).ConfigureAwait(false) : null;

    /// <summary>
    /// Whether another stored tunnel already carries this name. Compared the way imports are: a
    /// name that differs only in case addresses the same device policy row.
    /// </summary>
    private async Task<bool> DisplayNameTakenAsync(string displayName, string? ownId, CancellationToken cancellationToken)
    {
        var other = await _catalog.FindByDisplayNameAsync(displayName, cancellationToken).ConfigureAwait(false);
        // When ownId is null, meaning a new tunnel, any other tunnel with the name counts as
        // taken. When editing, the tunnel's own name does not count against it.
        return other is not null && !string.Equals(other.Id, ownId, StringComparison.OrdinalIgnoreCase);
    }

    private static IpcMessage ValidationError(int id, IReadOnlyList<ValidationIssue> issues) =>
        IpcMessages.Error(id, new IpcError { Code = "validation_failed", Issues = issues });

    private static bool HasNullEntries(SaveTunnelRequest request) =>
        HasNullEntries(request.Addresses) ||
        HasNullEntries(request.DnsServers) ||
        HasNullEntries(request.DnsSearchDomains) ||
        request.Peers?.Any(peer => peer is null || HasNullEntries(peer.AllowedIps)) != false;

    private static bool HasNullEntries(IReadOnlyList<string>? values) =>
        values is null || values.Contains(null!);

    // --- observability --------------------------------------------------------

    [LoggerMessage(Level = LogLevel.Debug, Message = "IPC request {MessageType} from process {ProcessId}.")]
    private static partial void LogRequest(ILogger logger, string messageType, int processId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelName} saved by process {ProcessId}.")]
    private static partial void LogSaved(ILogger logger, string tunnelName, int processId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelName} imported by process {ProcessId} ({WarningCount} warnings).")]
    private static partial void LogImported(ILogger logger, string tunnelName, int processId, int warningCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelName} deleted by process {ProcessId}.")]
    private static partial void LogDeleted(ILogger logger, string tunnelName, int processId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Deployment package installed by process {ProcessId} ({TunnelCount} tunnels).")]
    private static partial void LogPackageImported(ILogger logger, int processId, int tunnelCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Tunnel {TunnelId} of the package could not be connected ({ErrorCode}).")]
    private static partial void LogPackageConnectFailed(ILogger logger, string tunnelId, string errorCode);

    [LoggerMessage(Level = LogLevel.Information, Message = "Immediate installation of the update requested by process {ProcessId}.")]
    private static partial void LogInstallRequested(ILogger logger, int processId);

    [LoggerMessage(Level = LogLevel.Error, Message = "A stored tunnel could not be read while handling {MessageType}.")]
    private static partial void LogStoreUnreadable(ILogger logger, string messageType);

    [LoggerMessage(Level = LogLevel.Information, Message = "{RequestType} from process {ProcessId}, caller {Caller}: {Outcome}.")]
    private static partial void LogProfile(ILogger logger, string requestType, int processId, string caller, string outcome);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The record of the package tunnels could not be updated ({ExceptionType}, 0x{HResult:X8}).")]
    private static partial void LogPackageRecordFailed(ILogger logger, string exceptionType, int hResult);
}
