namespace ZalvaRa.Core.Policy;

/// <summary>The tunnel operations a policy sets an audience for, by their wire names.</summary>
public static class TunnelOperations
{
    /// <summary>The nine operations a policy sets an audience for.</summary>
    public static IReadOnlyList<string> All { get; } =
        ["add", "edit", "delete", "import", "connect", "disconnect", "viewDetails", "profileUpdate", "diagnostics"];
}
