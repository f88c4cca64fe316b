using System.Collections.Generic;

namespace ZalvaRa.Packaging.Services;

/// <summary>
/// Removes prior-generation operator data.
/// </summary>
public interface ILegacyDataPurger
{
    /// <summary>
    /// Returns a list of strings whose meaning depends on the implementation.
    /// </summary>
    IReadOnlyList<string> Purge();
}
