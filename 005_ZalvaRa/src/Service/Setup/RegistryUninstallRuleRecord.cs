/*
 * Stores the uninstall keep-tunnels option as two "0"/"1" string values under the product's
 * InstallOptions subkey, in the 64-bit HKLM view. Read and Write open the key afresh on each call.
 * Write never creates the subkey and returns false when it is absent.
 */
using Microsoft.Win32;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Setup;

// The HKLM InstallOptions subkey under the product's key (64-bit view), holding the KeepTunnels/KeepTunnelsForced install option as "0"/"1" strings.
public sealed class RegistryUninstallRuleRecord : IUninstallRuleRecord
{
    private readonly string _productKey;

    public const string SubKey = "InstallOptions";
    public const string KeepValue = "KeepTunnels";
    public const string ForcedValue = "KeepTunnelsForced";

    public RegistryUninstallRuleRecord(string productKey)
    {
        _productKey = productKey;
    }

    public InstallOption? Read()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(_productKey + "\\" + SubKey);
        // A missing subkey or a non-string value reaches Parse as null.
        return Parse(key?.GetValue(KeepValue) as string, key?.GetValue(ForcedValue) as string);
    }

    public bool Write(InstallOption rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(_productKey + "\\" + SubKey, writable: true);
        if (key is null)
            return false;
        key.SetValue(KeepValue, rule.Value ? "1" : "0", RegistryValueKind.String);
        key.SetValue(ForcedValue, rule.Forced ? "1" : "0", RegistryValueKind.String);
        return true;
    }

    public static InstallOption? Parse(string? keep, string? forced)
    {
        // Only an exact "0" or "1" for KeepTunnels yields an option; null or any other text means
        // no recorded option.
        if (keep is not ("0" or "1"))
            return null;
        // Forced is true only for "1", so ("1", null) gives Value true and Forced false.
        return new InstallOption(keep == "1", forced == "1");
    }
}
