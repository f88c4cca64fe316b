using Microsoft.Win32;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>Reads the registration of the installed product; no side effect, no native type.</summary>
public static class InstalledProduct
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The registered upgrade code of the product under the machine-wide vendor key; null when unreadable.</summary>
    public static Guid? ReadUpgradeCode(string vendor, string productName)
    {
        ArgumentException.ThrowIfNullOrEmpty(vendor);
        ArgumentException.ThrowIfNullOrEmpty(productName);
        // Opened read-only; a missing key, a non-string value or text that is not a GUID all give
        // null.
        using var key = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\{vendor}\\{productName}");
        return key?.GetValue("UpgradeCode") is string value && Guid.TryParse(value, out var code) ? code : null;
    }

    /// <summary>True while the Run-key value for the autostart command exists.</summary>
    public static bool IsAutoStartEnabled(string productName)
    {
        ArgumentException.ThrowIfNullOrEmpty(productName);
        // Only the machine-wide Run key is read; a per-user autostart entry is not seen.
        using var key = Registry.LocalMachine.OpenSubKey(RunKey);
        return key?.GetValue(productName) is not null;
    }
}
