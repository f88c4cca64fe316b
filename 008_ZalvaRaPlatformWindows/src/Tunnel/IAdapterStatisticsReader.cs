namespace ZalvaRa.Platform.Windows.Tunnel;

/// <summary>Reads the traffic counters of a tunnel network interface.</summary>
/// <remarks>
/// Returns <see langword="null"/> until the adapter has opened a session: before that the
/// API has no interface to read, and there is nothing meaningful to report as zero.
/// </remarks>
public interface IAdapterStatisticsReader
{
    /// <summary>
    /// Returns the byte counters of the adapter, or <see langword="null"/> when no session
    /// is open on it.
    /// </summary>
    AdapterStatistics? TryRead(string adapterName);
}
