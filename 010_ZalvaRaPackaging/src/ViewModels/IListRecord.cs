using System.Collections.Generic;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>Common shape of the list records, so the view renders either.</summary>
public interface IListRecord
{
    /// <summary>
    /// Shared by both list record types, so the view binds to these two members only.
    /// </summary>
    string ActionsLabel { get; }
    IReadOnlyList<ListAction> Actions { get; }
}
