namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Ena izbira verige CA; <see cref="Mode" /> je način verige, <see cref="Label" /> pa besedilo za prikaz.
/// </summary>
public sealed record CaChainChoice(string Mode, string Label)
{
    /// <summary>
    /// Returning Label makes list controls show the label instead of the record's default text.
    /// </summary>
    public override string ToString() => Label;
}
