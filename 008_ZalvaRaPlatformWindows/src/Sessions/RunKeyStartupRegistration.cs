using Microsoft.Win32;

namespace ZalvaRa.Platform.Windows.Sessions;

/// <summary>
/// Starts the UI application at every sign-in through the machine-wide Run key, the value the
/// installer writes and <see cref="Updates.InstalledProduct.IsAutoStartEnabled"/> reads.
/// </summary>
public sealed class RunKeyStartupRegistration : IStartupRegistration
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The install options recorded under the product key, where the choice is kept for the installer.</summary>
    private const string InstallOptionsKey = "InstallOptions";

    private const string AutoStartValue = "AutoStart";

    private readonly string _valueName;
    private readonly string _command;
    private readonly string? _productKey;

    /// <param name="productName">The name of the Run value.</param>
    /// <param name="applicationPath">The UI application, started in the tray.</param>
    /// <param name="productKey">The product key whose install options record the choice; none when null.</param>
    public RunKeyStartupRegistration(string productName, string applicationPath, string? productKey = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productName);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);
        _valueName = productName;
        _command = $"\"{applicationPath}\" --background";
        _productKey = productKey;
    }

    public bool IsEnabled()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(RunKey);
        return key?.GetValue(_valueName) is not null;
    }

    public void SetEnabled(bool enabled)
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using (var key = machine.CreateSubKey(RunKey, writable: true))
        {
            if (enabled)
            {
                key.SetValue(_valueName, _command, RegistryValueKind.String);
            }
            else
            {
                key.DeleteValue(_valueName, throwOnMissingValue: false);
            }
        }

        if (_productKey is null)
        {
            return;
        }

        // Like the other install options, the subkey is the installer's: it is never created here.
        using var options = machine.OpenSubKey(_productKey + "\\" + InstallOptionsKey, writable: true);
        options?.SetValue(AutoStartValue, enabled ? "1" : "0", RegistryValueKind.String);
    }
}
