/*
 * Holds one selectable tunnel entry as an immutable value.
 */
namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Record equality compares all three values, not only Id.
/// </summary>
public sealed record TunnelChoice(string Id, string DisplayName, bool IsLocked);
