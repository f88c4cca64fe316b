using System.Reflection;
using Microsoft.Win32;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Windows.Updates;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// The registry key the product writes state under: the build's vendor group, or the
/// product name when no vendor is embedded, followed by the product name.
/// </summary>
public static class InstallerRegistry
{
    public static string ProductKey(Assembly assembly, VendorProfile vendor)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentNullException.ThrowIfNull(vendor);
        // A missing embedded vendor falls back to the product name, which gives e.g.
        // SOFTWARE\Product\Product.
        string group = EmbeddedUpdateSettings.Load(assembly).Vendor ?? vendor.ProductName;
        return $@"SOFTWARE\{group}\{vendor.ProductName}";
    }
}
