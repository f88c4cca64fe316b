namespace ZalvaRa.Ipc.Messages;

/// <summary>Request envelope that carries a single tunnel identifier.</summary>
public sealed record TunnelIdRequest
{
	/// <summary>Tunnel identifier matching the configuration file name.</summary>
	public required string Id { get; init; }
}
