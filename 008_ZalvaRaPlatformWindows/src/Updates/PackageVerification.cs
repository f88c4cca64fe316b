using ZalvaRa.Core.Updates;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// Décision agrégée sur le paquet téléchargé : motif de refus, résultat de la signature,
/// informations du paquet et détail.
/// </summary>
public sealed record PackageVerification(
    PackageRejection Rejection, AuthenticodeResult? Signature, MsiPackageInfo? Package, string? Detail)
{
    /// <summary>Vrai si aucun motif de refus n’a été retenu.</summary>
    public bool IsValid => Rejection == PackageRejection.None;
}
