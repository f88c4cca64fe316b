namespace ZalvaRa.Core.Policy;

/// <summary>
/// The choice whether manual tunnels – created or changed in the client – touch a managed
/// installation (ADR-0033). Only rows the user or administrator created by hand fall under the
/// <c>manual_tunnels</c> feature.
/// </summary>
public static class ManualTunnelPolicy
{
  /// <summary>
  /// Whether manual operations are allowed. An unmanaged installation always allows them; a
  /// managed one only when the signed policy enables the feature.
  /// </summary>
  public static bool IsAllowed (bool isManaged, IReadOnlyDictionary<string, bool> enabledFeatures) =>
      !isManaged || (enabledFeatures is not null
                     && enabledFeatures.TryGetValue("manual_tunnels", out var enabled) && enabled);
}
