using System.IO;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// Where the Packager keeps this user's files: its own folder under the user's local application
/// data, apart from the tray app's file beside it.
/// </summary>
internal sealed record PackagerPaths(string Root)
{
    public string Logs => Path.Combine(Root, "Logs");

    public string Settings => Path.Combine(Root, "settings.json");

    /// <summary>The enrolment, its lock count and the client certificate's record.</summary>
    public string Enrollment => Path.Combine(Root, "Enrollment");

    public static PackagerPaths ForCurrentUser(string dataFolder) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dataFolder, "Packager"));
}
