namespace ZalvaRa.Core.Policy;

/// <summary>
/// The installer policy (ADR-0032): what an installation is worth, as signed,
/// administrator-controlled configuration. An absent choice leaves the value to the local user,
/// a present one without <c>forced</c> is a default only, and only <c>forced</c> makes the
/// installer disable the user interface.
/// </summary>
public sealed record InstallationPolicy
{
  /// <summary>
  /// One shared instance, returned by TryVerify on every failure and when no choice was set.
  /// </summary>
  public static InstallationPolicy Empty { get; } = new();

  /// <summary>
  /// Null leaves the choice to the local user; a value without Forced is only the default shown.
  /// </summary>
  public InstallOption? Autostart { get; init; }

  public InstallOption? DesktopShortcut { get; init; }

  /// <summary>
  /// Null here means the installer applies no administrator decision about keeping tunnels on
  /// uninstall.
  /// </summary>
  public InstallOption? KeepTunnelsOnUninstall { get; init; }

  /// <summary>
  /// A base64 PEM bundle with additional root certificates, imported only after the installer
  /// verifies this signed policy. It never replaces or disables the Windows trust store.
  /// </summary>
  public string? CaChain { get; init; }

  /// <summary>True when no choice was set, in which case nothing is enforced or defaulted.</summary>
  public bool IsEmpty { get => Autostart is null && DesktopShortcut is null
                               && KeepTunnelsOnUninstall is null && CaChain is null; }
}

/// <summary>One installer choice: its default and whether the user may change it.</summary>
public sealed record InstallOption(bool Value, bool Forced);
