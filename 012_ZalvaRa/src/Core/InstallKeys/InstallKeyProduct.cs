namespace ZalvaRa.Core.InstallKeys;

/// <summary>
/// Numéro de produit des clés d'installation de ZalvaRa.
/// </summary>
internal static class InstallKeyProduct
{
    /// <summary>Numéro de produit que portent toutes les clés de cet arbre.</summary>
    public const int Number = 1;
}
