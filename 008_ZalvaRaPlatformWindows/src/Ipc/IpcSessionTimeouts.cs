namespace ZalvaRa.Platform.Windows.Ipc;

/// <summary>How long a session waits on its client.</summary>
/// <param name="FirstRequest">
/// The wait for the first request. Later requests have no bound: a subscribed client may stay
/// silent for as long as it listens.
/// </param>
/// <param name="Write">The wait for one frame to be written, so a client that stops reading cannot hold up a push.</param>
public sealed record IpcSessionTimeouts(TimeSpan FirstRequest, TimeSpan Write)
{
    /// <summary>The timeouts used in production.</summary>
    public static IpcSessionTimeouts Default { get; } = new(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
}
