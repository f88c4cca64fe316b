namespace ZalvaRa.Presentation.Statistics;

/// <summary>Qualitative classification of the connection for display in the surface.</summary>
public enum ConnectionQuality
{
    /// <summary>Qualitative classification not available.</summary>
    Unknown,

    /// <summary>Stable link with latency and loss within expected values.</summary>
    Good,

    /// <summary>Link with occasional variation in latency or loss.</summary>
    Medium,

    /// <summary>Link with high latency or significant loss.</summary>
    Poor,
}
