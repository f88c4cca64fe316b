using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Presentation.Services;

/// <summary>
/// Transport to the privileged service exposing the cases of use the presentation layer needs.
///
/// The surface is grouped by domain, mirroring the groups of the IPC contract; the presentation
/// layer does not see the generic operation names.
/// </summary>
public interface IServiceClient
{
    /// <summary>Signals that the service state changed since the previous response.</summary>
    event EventHandler<ServiceState>? StateChanged;

    /// <summary>Signals that the connection with the service was interrupted.</summary>
    /// <remarks>
    /// The contract makes no automatic reconnection during an open session: recovery produces a
    /// snapshot that arrives through <see cref="StateChanged" />.
    /// </remarks>
    event EventHandler? ConnectionLost;

    /// <summary>Signals an event produced by the service while the surface is open.</summary>
    /// <remarks>Carries the session events streamed through the subscription.</remarks>
    event EventHandler<JournalEvent>? EventLogged;

    /// <summary>Subscribes to the service state and returns the initial snapshot.</summary>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    /// <returns>State snapshot at subscription time.</returns>
    Task<ServiceState> SubscribeAsync(CancellationToken cancellationToken);

    /// <summary>Returns the list of tunnels.</summary>
    Task<IReadOnlyList<TunnelSummary>> ListTunnelsAsync(CancellationToken cancellationToken);

    /// <summary>Returns the details of a tunnel by name.</summary>
    /// <param name="name">Unique tunnel name.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<TunnelDetails> GetTunnelAsync(string name, CancellationToken cancellationToken);

    /// <summary>Saves a new tunnel or changes an existing one.</summary>
    /// <param name="request">Content of the tunnel to store and name guard for editing.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<TunnelDetails> SaveTunnelAsync(SaveTunnelRequest request, CancellationToken cancellationToken);

    /// <summary>Imports a .conf file as a new tunnel.</summary>
    /// <param name="request">Configuration content and file name.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<TunnelDetails> ImportTunnelAsync(ImportTunnelRequest request, CancellationToken cancellationToken);

    /// <summary>Deletes a tunnel by name and returns the updated list.</summary>
    /// <param name="name">Name of the tunnel to delete.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<IReadOnlyList<TunnelSummary>> DeleteTunnelAsync(string name, CancellationToken cancellationToken);

    /// <summary>Connects the tunnel with the given name.</summary>
    /// <param name="name">Tunnel name.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<ServiceState> ConnectAsync(string name, CancellationToken cancellationToken);

    /// <summary>Disconnects the current tunnel.</summary>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<ServiceState> DisconnectAsync(CancellationToken cancellationToken);

    /// <summary>Applies a pending update.</summary>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<UpdateStatus> InstallUpdateAsync(CancellationToken cancellationToken);

    /// <summary>Imports an install key and returns the profile result.</summary>
    /// <param name="key">Base64url key value.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<ProfileResult> ImportInstallKeyAsync(string key, CancellationToken cancellationToken);

    /// <summary>Checks for an update using the current profile; profiles without update support do nothing.</summary>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<ProfileResult> UpdateProfileAsync(CancellationToken cancellationToken);

    /// <summary>Applies a previously reviewed profile update.</summary>
    /// <param name="request">Exact update reviewed by the user.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<ProfileResult> ApplyProfileUpdateAsync(
        ApplyProfileUpdateRequest request,
        CancellationToken cancellationToken);

    /// <summary>Synchronizes with the device registry.</summary>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task SyncDeviceAsync(CancellationToken cancellationToken);

    /// <summary>Assembles and sends diagnostics; the presentation layer sends only an explicit consent.</summary>
    /// <param name="request">Diagnostic content shown to the user and explicit send consent.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<DiagnosticsReceipt> SendDiagnosticsAsync(DiagnosticsRequest request, CancellationToken cancellationToken);

    /// <summary>Returns the sessions recorded in the journal.</summary>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<SessionList> GetSessionsAsync(CancellationToken cancellationToken);

    /// <summary>Returns events, optionally bounded by sequence.</summary>
    /// <param name="request">Filter by sequence and limit.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<EventList> GetEventsAsync(EventListRequest request, CancellationToken cancellationToken);

    /// <summary>Returns the effective machine settings with noncritical defaults filled in.</summary>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<MachineSettings> GetSettingsAsync(CancellationToken cancellationToken);

    /// <summary>Saves editable noncritical settings.</summary>
    /// <param name="request">Values chosen by the user; locked values are applied from policy.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the response.</param>
    Task<MachineSettings> SaveSettingsAsync(SaveSettingsRequest request, CancellationToken cancellationToken);
}
