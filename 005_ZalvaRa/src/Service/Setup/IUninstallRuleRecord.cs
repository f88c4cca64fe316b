using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Setup;

/// <summary>The "keep tunnels" rule recorded for the uninstaller.</summary>
public interface IUninstallRuleRecord
{
    /// <summary>The recorded rule, or <c>null</c> when none is recorded.</summary>
    InstallOption? Read();

    /// <summary>Records the rule; <c>false</c> when there is no record to write to.</summary>
    bool Write(InstallOption rule);
}
