using System.Runtime.InteropServices;

namespace ZalvaRa.Core.Updates;

/// <summary>
/// The hardware architectures a manifest may carry, a closed set like <see cref="UpdatePlatforms"/>.
/// </summary>
public static class UpdateArchitectures
{
    public const string X64 = "x64";

    public const string X32 = "x32";

    public const string Arm64 = "arm64";

    public static IReadOnlyList<string> All { get; } = [X64, X32, Arm64];

    /// <summary>Ordinal and case-sensitive; null is refused rather than thrown.</summary>
    public static bool IsKnown(string? value) => value is not null && All.Contains(value, StringComparer.Ordinal);

    /// <summary>The architecture of the running process, which is what its package ships as.</summary>
    public static string Current() => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.Arm64 => Arm64,
        Architecture.X86 => X32,
        _ => X64,
    };
}
