namespace ZalvaRa.Platform.Windows.Updates;

public static class ApplicationRestart
{
    /// <summary>
    /// Registers this process to be relaunched by Restart Manager if the system needs to
    /// shut down for updates or internal maintenance.
    /// </summary>
    public static bool Register(string arguments)
    {
        // An empty string is allowed, but null is rejected before the native call.
        ArgumentNullException.ThrowIfNull(arguments);
        // A zero return code counts as success; the zero flags argument adds no restart
        // exclusions.
        return ZalvaRa.Platform.Windows.Native.ProcessCreation
            .RegisterApplicationRestart(arguments, 0) == 0;
    }
}
