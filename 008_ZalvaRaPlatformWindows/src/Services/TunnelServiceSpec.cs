/*
 * Builds the service name, localized display name and quoted command line for one tunnel service
 * from a vendor profile, after validating the tunnel name and both paths. ServiceNameOf derives
 * the same service name without any paths, so callers can find a service that Create made.
 */
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Platform.Branding;

namespace ZalvaRa.Platform.Windows.Services;

/// <summary>
/// Everything the service control manager needs in order to install and start one elevated
/// tunnel. Both paths on the command line are quoted.
/// </summary>
public sealed record TunnelServiceSpec
{
    public const string ServiceSwitch = "/service";

    /// <summary>
    /// These service names are exposed through Dependencies, and every spec lists the same two.
    /// </summary>
    private readonly IReadOnlyList<string> dependencies = new[]
    {
        "Nsi",
        "TcpIp"
    };

    private TunnelServiceSpec(string serviceName, string displayName, string binaryPath)
    {
        ServiceName = serviceName;
        DisplayName = displayName;
        BinaryPath = binaryPath;
    }

    public string ServiceName { get; }

    public string DisplayName { get; }

    public string BinaryPath { get; }

    public IReadOnlyList<string> Dependencies => dependencies;

    public static TunnelServiceSpec Create(
        VendorProfile vendor,
        string tunnelName,
        string executablePath,
        string configurationPath)
    {
        ArgumentNullException.ThrowIfNull(vendor);

        if (!TunnelName.IsValid(tunnelName))
        {
            throw new ArgumentException("The tunnel name is not valid.", nameof(tunnelName));
        }

        RequireSafePath(executablePath, nameof(executablePath));
        RequireSafePath(configurationPath, nameof(configurationPath));

        // Formats the resource string with the product name and the tunnel name in the current
        // culture.
        var display = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Resources.PlatformStrings.TunnelService_DisplayName,
            vendor.ProductName,
            tunnelName);

        // For C:\App\app.exe and C:\Data\home.conf.dpapi, this gives "C:\App\app.exe" /service
        // "C:\Data\home.conf.dpapi". The quotes keep paths with spaces as single arguments.
        var commandLine = $"\"{executablePath}\" {ServiceSwitch} \"{configurationPath}\"";

        // The service name is the vendor prefix plus the tunnel name, the same value ServiceNameOf
        // returns.
        return new TunnelServiceSpec(
            vendor.TunnelServicePrefix + tunnelName,
            display,
            commandLine);
    }

    public static string ServiceNameOf(VendorProfile vendor, string tunnelName)
    {
        ArgumentNullException.ThrowIfNull(vendor);

        if (!TunnelName.IsValid(tunnelName))
        {
            throw new ArgumentException("The tunnel name is not valid.", nameof(tunnelName));
        }

        return vendor.TunnelServicePrefix + tunnelName;
    }

    /// <summary>
    /// Rejecting '"' means a path cannot end its quoted argument early and add more arguments to
    /// the command line.
    /// </summary>
    private static void RequireSafePath(string path, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(path)
            || !Path.IsPathFullyQualified(path)
            || path.Contains('"', StringComparison.Ordinal))
        {
            throw new ArgumentException("A fully qualified path without quotes is required.", parameterName);
        }
    }
}
