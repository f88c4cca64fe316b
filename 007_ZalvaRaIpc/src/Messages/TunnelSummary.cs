namespace ZalvaRa.Ipc.Messages;

/// <summary>
///	Lightweight descriptor returned by <c>TunnelService.ListTunnelsAsync</c> and <c>TunnelServiceChannel.ListTunnelsAsync</c>.
///</summary>
/// <remarks>
///	<para>
///	Combines the identity of a tunnel with its current operational state so a
///	UI client does not need a second round-trip to know whether each tunnel is
///	running or protected by DPAPI.
///	</para>
///	<para>
///	<see cref="Id"/> is the tunnel's unique name; it matches the configuration
///	file name and is not the OS service name.
///	</para>
///</remarks>
public sealed record TunnelSummary
{
	/// <summary>Tunnel identifier matching the configuration file name.</summary>
	public required string Id { get; init; }

	/// <summary>Human-readable tunnel name.</summary>
	public required string DisplayName { get; init; }

	/// <summary><see langword="true"/> when the tunnel is currently active.</summary>
	public bool IsActive { get; init; }

	/// <summary>
	///	<see langword="true"/> when the configuration file is DPAPI-protected
	///	and cannot be decrypted by the current user without the service.
	///</summary>
	public bool IsLocked { get; init; }

	/// <summary><see langword="true"/> when the configuration file lives under the app-installation <c>Tunnels&#92;</c> directory; <see langword="null"/> when the source is unknown.</summary>
	public bool? IsFromPackage { get; init; }
}
