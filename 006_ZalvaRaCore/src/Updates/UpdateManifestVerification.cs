using System.Diagnostics.CodeAnalysis;
using ZalvaRa.Core.Crypto.Signing;

namespace ZalvaRa.Core.Updates;

/// <summary>
/// The result of verifying an update manifest: the manifest, if any, and the reason it was
/// rejected, if any.
/// </summary>
public sealed class UpdateManifestVerification
{
    UpdateManifestVerification(UpdateManifest? manifest, UpdateManifestRejection rejection)
    {
        // Any pairing of manifest and rejection can be stored, which is why IsApplicable tests
        // both instead of trusting either alone.
        Manifest = manifest;
        Rejection = rejection;
    }

    /// <summary>
    /// The verified manifest, or <c>null</c> when it was rejected. Non-null whenever
    /// <see cref="IsApplicable"/> is true.
    /// </summary>
    public UpdateManifest? Manifest { get; }

    /// <summary>Why the manifest is not applicable, or <see cref="UpdateManifestRejection.None"/> when it is.</summary>
    public UpdateManifestRejection Rejection { get; }

    /// <summary>
    /// True only when there is no rejection and a manifest is present.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Manifest))]
    public bool IsApplicable => Rejection == UpdateManifestRejection.None && Manifest is not null;

    /// <summary>
    /// Verified keeps the manifest even when a rejection is passed, so a caller can inspect a
    /// signed but inapplicable manifest while IsApplicable stays false.
    /// </summary>
    internal static UpdateManifestVerification Verified(UpdateManifest manifest, UpdateManifestRejection rejection) => new(manifest, rejection);

    /// <summary>
    /// Rejected always carries a null manifest; passing None here still yields IsApplicable false
    /// because the manifest is missing.
    /// </summary>
    internal static UpdateManifestVerification Rejected(UpdateManifestRejection rejection) => new(null, rejection);
}
