using ZalvaRa.Core.Policy;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Service.Ipc;

/// <summary>
/// The state one caller may see: the connection as it stands, and what this caller may do under
/// the device and tunnel policies.
/// </summary>
public static class ServiceStateFactory
{
    public static ServiceState Create(
        ConnectionSnapshot snapshot,
        IpcPeer peer,
        DevicePolicy device,
        PolicySnapshot tunnelPolicy,
        UpdateStatus? update,
        bool hasProfileKey,
        bool hasDeviceToken,
        DeviceStatus? deviceStatus,
        bool linkLost)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(tunnelPolicy);
        var rules = tunnelPolicy.Policy;
        bool Can(string operation) => CallerAuthorization.Can(operation, peer, device, rules);

        var canAdd = Can("add");
        var canEdit = Can("edit");
        var canDelete = Can("delete");
        var canImport = Can("import");
        return new ServiceState
        {
            Status = snapshot.Status,
            ActiveTunnel = snapshot.ActiveTunnel,
            ActiveTunnelDisplayName = snapshot.ActiveDisplayName,
            ConnectedSince = snapshot.ConnectedSince,
            LastHandshake = snapshot.LastHandshake,
            ReceivedBytes = snapshot.ReceivedBytes,
            SentBytes = snapshot.SentBytes,
            ErrorCode = snapshot.ErrorCode,
            ManualTunnelsAllowed = device.ManualTunnelsAllowed,
            CanConnect = Can("connect"),
            CanDisconnect = Can("disconnect"),
            CanManageTunnels = canAdd || canEdit || canDelete || canImport,
            CanAddTunnels = canAdd,
            CanEditTunnels = canEdit,
            CanDeleteTunnels = canDelete,
            CanImportTunnels = canImport,
            CanViewDetails = Can("viewDetails"),
            // The operations the policy closes to everyone: the client names the organisation as
            // the reason, where an audience of administrators only asks for elevation.
            OperationsManagedByPolicy = TunnelOperations.All
                .Where(operation => rules.AudienceOf(operation) == PolicyAudiences.Nobody).ToList(),
            PolicySource = tunnelPolicy.Resolved.Source,
            PolicyErrorCode = tunnelPolicy.Resolved.Error,
            PolicyRefreshedAt = tunnelPolicy.RemoteRefreshedAt,
            PolicyRefreshFailed = tunnelPolicy.RemoteRefreshFailed,
            Update = update!,
            HasProfileKey = hasProfileKey,
            CanUpdateProfile = Can("profileUpdate"),
            HasDeviceToken = hasDeviceToken,
            // The same rule ImportInstallKey applies: the import right, or the recovery of a lost
            // device link by a caller with the profile update right.
            CanImportInstallKey = canImport
                || (linkLost && tunnelPolicy.Resolved.Error is null && Can("profileUpdate")),
            Device = deviceStatus,
            CanSendDiagnostics = Can("diagnostics"),
        };
    }
}
