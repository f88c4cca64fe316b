/*
 * Builds a checked set of branding names: a display product name, four identifiers (service,
 * tunnel prefix, pipe and data folder) and an optional accent colour. FromAssembly collects
 * "ZalvaRa."-prefixed assembly metadata into a dictionary and passes the required values to the
 * constructor. The constructor checks each identifier against a generated regex before storing it.
 * The accent colour goes through the init accessor, which enforces #RRGGBB.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace ZalvaRa.Platform.Branding;

public sealed partial record VendorProfile
{
    private const string MetadataPrefix = "ZalvaRa.";

    public VendorProfile(
        string productName,
        string serviceName,
        string tunnelServicePrefix,
        string pipeName,
        string dataFolderName)
    {
        // The product name is display text, so only a blank value is rejected; the other four must
        // be identifiers.
        ArgumentException.ThrowIfNullOrWhiteSpace(productName);
        RequireIdentifier(serviceName, nameof(serviceName));
        RequireIdentifier(tunnelServicePrefix, nameof(tunnelServicePrefix));
        RequireIdentifier(pipeName, nameof(pipeName));
        RequireIdentifier(dataFolderName, nameof(dataFolderName));

        ProductName = productName;
        ServiceName = serviceName;
        TunnelServicePrefix = tunnelServicePrefix;
        PipeName = pipeName;
        DataFolderName = dataFolderName;
    }

    public string ProductName { get; }
    public string ServiceName { get; }
    public string TunnelServicePrefix { get; }
    public string PipeName { get; }
    public string DataFolderName { get; }

    public string? AccentColor
    {
        get;
        // Null means no accent colour; "#1A2b3C" passes, while "#FFF" throws.
        init
        {
            if (value is not null && !IsAccentColor(value))
            {
                throw new ArgumentException("The accent colour must use the #RRGGBB format.", nameof(value));
            }

            field = value;
        }
    }

    public static bool IsAccentColor(string? value) =>
        value is not null && AccentColorFormat().IsMatch(value);

    public static VendorProfile FromAssembly(System.Reflection.Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        // Duplicate keys are grouped so that the last attribute wins instead of ToDictionary
        // throwing; keys are compared case-sensitively.
        var metadata = assembly
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .Where(attribute => attribute.Key.StartsWith(MetadataPrefix, StringComparison.Ordinal))
            .GroupBy(attribute => attribute.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);

        string Read(string name)
        {
            // A missing or blank value throws with the full key, such as "ZalvaRa.PipeName", and
            // the assembly name.
            if (!metadata.TryGetValue(MetadataPrefix + name, out var value) || string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(
                    $"Assembly metadata {MetadataPrefix}{name} is missing from {assembly.GetName().Name}.");
            }

            return value;
        }

        // Unlike the init accessor, this drops a malformed accent colour to null instead of
        // throwing, so a bad colour never blocks creating the profile.
        var accentColor = metadata.TryGetValue("ZalvaRa.AccentColor", out var rawAccent) && IsAccentColor(rawAccent)
            ? rawAccent
            : null;

        return new VendorProfile(
            Read("ProductName"),
            Read("ServiceName"),
            Read("TunnelServicePrefix"),
            Read("PipeName"),
            Read("DataFolder"))
        {
            AccentColor = accentColor,
        };
    }

    /// <summary>
    /// For example, "my.svc-1" passes, "a b" fails the regex, and "..." fails the trim check.
    /// </summary>
    private static void RequireIdentifier(string value, string parameterName)
    {
        // Cross-platform identifiers are also file-name fragments: dots are useful, but a
        // dot-only value such as ".." must never match a filesystem parent directory.
        if (string.IsNullOrEmpty(value) || !IdentifierFormat().IsMatch(value) || value.Trim('.').Length == 0)
        {
            throw new ArgumentException(
                "Identifiers use 1 to 64 characters among A-Z a-z 0-9 _ . - $.",
                parameterName);
        }
    }

    /// <summary>
    /// \z anchors at the true end, so "svc\n" is rejected, which $ would accept.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_.$-]{1,64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierFormat();

    [GeneratedRegex("^#[0-9A-Fa-f]{6}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex AccentColorFormat();
}
