namespace ZalvaRa.Packaging.ViewModels;

/// <summary>Izbira arhitekture z vrednostjo in oznako za prikaz.</summary>
public sealed record ArchitectureOption(string Value, string Label)
{
    /// <summary>
    /// Returning Label makes list controls show the label instead of the record's default text.
    /// </summary>
    public override string ToString() => Label;
}
