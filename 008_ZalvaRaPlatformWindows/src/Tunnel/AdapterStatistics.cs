namespace ZalvaRa.Platform.Windows.Tunnel;

/// <summary>Totals plus the time of the latest handshake.</summary>
public sealed record AdapterStatistics(long ReceivedBytes, long SentBytes, DateTimeOffset? LatestHandshake);
