/*
 * Holds one owner or admin list row, with display strings fixed at construction and an action list
 * that grows through chained With calls.
 */
namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
///     Owner or admin list row with its actions.
/// </summary>
public sealed class AdminItemViewModel(
    string id,
    string primary,
    string secondary,
    string state,
    string date,
    string actionsLabel) : IListRecord
{
    private readonly List<ListAction> _actions = [];

    public string Id { get; } = id;

    public string Primary { get; } = primary;

    public string Secondary { get; } = secondary;

    public string State { get; } = state;

    public string Date { get; } = date;

    public string ActionsLabel { get; } = actionsLabel;

    /// <summary>
    /// Exposes the live list, so actions added later through With show up here too.
    /// </summary>
    public IReadOnlyList<ListAction> Actions => _actions;

    /// <summary>
    /// Adds to this same row and returns it, so calls chain: new(...).With(view).With(open) yields
    /// two actions in that order.
    /// </summary>
    internal AdminItemViewModel With(ListAction action)
    {
        _actions.Add(action);
        return this;
    }
}
