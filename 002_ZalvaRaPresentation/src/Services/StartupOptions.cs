using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Presentation.Services;

/// <summary>
/// What was asked of the process on its command line. Parsed on every launch, so the rules
/// live in one place.
/// </summary>
/// <param name="StartInBackground">Whether the window stays off the screen.</param>
/// <param name="ConnectTunnelId">The tunnel to connect once it is loaded, or null.</param>
public sealed record StartupOptions(bool StartInBackground, string? ConnectTunnelId = null)
{
    /// <summary>The switch that keeps the window off the screen.</summary>
    public const string BackgroundSwitch = "--background";

    /// <summary>The switch followed by the name of the tunnel to connect.</summary>
    public const string ConnectSwitch = "--connect";

    /// <summary>
    /// Parses <paramref name="args"/>. A connect switch without a name after it connects nothing
    /// rather than failing, because a shortcut with a stripped-out argument is still a launch.
    /// </summary>
    /// <exception cref="ArgumentNullException">When <paramref name="args"/> is null.</exception>
    public static StartupOptions Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        string? tunnel = null;
        // Stops one short of the end so args[i + 1] always exists; a trailing connect switch is
        // ignored. With several connect switches the last valid one wins.
        for (var i = 0; i < args.Count - 1; i++)
        {
            // The switch is matched ignoring case, but the name is kept exactly as given.
            if (string.Equals(args[i], ConnectSwitch, StringComparison.OrdinalIgnoreCase)
                && TunnelName.IsValid(args[i + 1])
                && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                tunnel = args[i + 1];
            }
        }

        return new StartupOptions(
            StartInBackground: args.Any(argument =>
                string.Equals(argument, BackgroundSwitch, StringComparison.OrdinalIgnoreCase)),
            ConnectTunnelId: tunnel);
    }
}
