using Microsoft.Win32;

namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>The identifier Windows gave this installation (<c>MachineGuid</c>), which binds device reports to the machine.</summary>
public sealed class RegistryMachineIdentity
{
    private readonly string? _machineId;

    public RegistryMachineIdentity()
    {
    }

    /// <summary>An identity with a known identifier, for callers tested away from the registry.</summary>
    internal RegistryMachineIdentity(string machineId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        _machineId = machineId;
    }

    /// <summary>Reads the identifier from the 64-bit view, which a 32-bit process would otherwise not see.</summary>
    /// <exception cref="InvalidOperationException">The identifier is missing.</exception>
    public string MachineId()
    {
        if (_machineId is not null)
        {
            return _machineId;
        }

        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException("The machine identifier cannot be read.");
    }
}
