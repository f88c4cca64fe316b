using ZalvaRa.Platform.Branding;

namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>
/// The machine data folder of the product and its protected subfolders, under the common
/// application data folder unless another base is given.
/// </summary>
public sealed class WindowsDataPaths
{
    /// <summary>The policy files, the only files kept at the root; the policy has no folder of its own.</summary>
    public static IReadOnlyList<string> RootFileNames { get; } = ["policy.json", "policy.jwt"];

    public WindowsDataPaths(VendorProfile vendor)
        : this(vendor, null)
    {
    }

    /// <param name="baseDirectory">The folder holding the data folder; the common application data folder when null.</param>
    public WindowsDataPaths(VendorProfile vendor, string? baseDirectory)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        Root = Path.Combine(
            baseDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            vendor.DataFolderName);
    }

    public string Root { get; }

    /// <summary>The configurations of the running tunnel services.</summary>
    public string Active => Path.Combine(Root, "Active");

    /// <summary>The saved tunnels.</summary>
    public string Tunnels => Path.Combine(Root, "Tunnels");

    /// <summary>The installer snapshots.</summary>
    public string Backup => Path.Combine(Root, "Backup");

    public string History => Path.Combine(Root, "History");

    public string Logs => Path.Combine(Root, "Logs");

    /// <summary>The policy trust, remote policy and refresh state.</summary>
    public string PolicyState => Path.Combine(Root, "Policy");

    public string Profile => Path.Combine(Root, "Profile");

    public string Settings => Path.Combine(Root, "Settings");

    public string Updates => Path.Combine(Root, "Updates");

    public string PlainPolicyFile => Path.Combine(Root, RootFileNames[0]);

    public string SignedPolicyFile => Path.Combine(Root, RootFileNames[1]);
}
