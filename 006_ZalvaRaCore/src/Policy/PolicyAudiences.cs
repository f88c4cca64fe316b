namespace ZalvaRa.Core.Policy;

/// <summary>
/// The audience member vocabulary of ADR-0032: the exact and indivisible mapping from a target
/// to the set of installer roles it may legally include. <c>nobody</c> and an empty audience are
/// different meanings; an audience of only unknown values is equal to neither.
/// </summary>
public static class PolicyAudiences
{
  /// <summary>
  /// These values are compared as exact strings; an unknown member matches none of them.
  /// </summary>
  public const string Everyone = "everyone";

  public const string Administrators = "administrators";

  public const string Nobody = "nobody";

  /// <summary>Every audience member this client version understands.</summary>
  public static IReadOnlyList<string> All { get; } = [Everyone, Administrators, Nobody];
}
