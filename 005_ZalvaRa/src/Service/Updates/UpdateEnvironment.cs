using System.Reflection;
using ZalvaRa.Core.Updates;

namespace ZalvaRa.Service.Updates;

// The host's view of itself: what the update flow needs to know before it talks to anyone — which
// platform/architecture to ask for, which version it is, which keys make its advertisements
// trustworthy, where its diagnostics live, and one question it cannot answer for itself
// (am I run-at-logon right now?). Pure data plus that question as a delegate. The host builds one
// at start-up; tests build them by hand.
public sealed record UpdateEnvironment(
    string Platform,                      // "windows"/"macos".
    string Architecture,                  // "x64"/"arm64" — what the *service* exe ships as.
    SemanticVersion InstalledVersion,     // The version of this host's own assembly.
    IReadOnlyList<UpdateSigningKey> Keys, // Trusted public keys for signed update advertisements.
    Guid? InstalledUpgradeCode,           // The installer UpgradeCode this host was installed under;
                                          // null where there is none.
    string LogsFolder,                    // For failure diagnostics.
    string SystemDirectory,               // For locating msiexec.
    Func<bool> AutoStartEnabled)          // OS reality: is this user registered for the host's
    // run-at-logon command right now?
{
    // The host version — its own assembly's informational version, else the assembly version cut
    // to major.minor.build; 0.0.0 if neither parses.
    public static SemanticVersion VersionOf(Assembly assembly)
    {
        // A null assembly throws here rather than silently reporting 0.0.0.
        ArgumentNullException.ThrowIfNull(assembly);
        // The informational version wins because it can carry prerelease or build text that the
        // four-part assembly version cannot; when the attribute is absent the null goes to
        // TryParse, which falls through here.
        if (SemanticVersion.TryParse(
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
                out var info))
        {
            return info;
        }

        var assemblyVersion = assembly.GetName().Version;
        return assemblyVersion is not null
                && SemanticVersion.TryParse($"{assemblyVersion.Major}.{assemblyVersion.Minor}.{Math.Max(assemblyVersion.Build, 0)}", out var fallback)
            ? fallback
            : SemanticVersion.Parse("0.0.0");
    }
}
