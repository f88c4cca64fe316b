namespace ZalvaRa.Service.Tunnels;

/// <summary>Where a running tunnel's session began, for a tunnel adopted at start.</summary>
public interface ISessionStartSource
{
    /// <summary>The start of the open session of this tunnel, or <c>null</c> when there is none.</summary>
    Task<DateTimeOffset?> ResumeStartAsync(string tunnelId, CancellationToken cancellationToken);
}
