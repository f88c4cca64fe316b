using System.Windows.Input;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// One entry of a record's more-menu: its label, what it runs, and whether it destroys something,
/// which the menu sets apart.
/// </summary>
public sealed record ListAction(string Label, ICommand Command, bool IsDestructive = false);
