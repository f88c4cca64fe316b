namespace ZalvaRa.Ipc.Messages;

/// <summary>Response envelope for the list-all-tunnels command.</summary>
public sealed record TunnelList
{
	/// <summary>Summaries ordered by tunnel <see cref="TunnelSummary.DisplayName"/> ascending.</summary>
	public IReadOnlyList<TunnelSummary> Tunnels { get; set; } = [];
}
