namespace ZalvaRa.Packaging.ViewModels;

/// <summary>Izbira občinstva z vrednostjo in oznako za prikaz.</summary>
public sealed record AudienceOption(string Value, string Label)
{
    /// <summary>
    /// Returning Label makes list controls show the label instead of the record's default text.
    /// </summary>
    public override string ToString() => Label;
}
