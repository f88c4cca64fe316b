/*
 * Checks a signing certificate against only the roots embedded in a CodeSigningTrust, and
 * optionally against an expected publisher. Build makes an X509 chain that trusts just those
 * roots, uses the signature's certificates and the embedded intermediates as helpers, and requires
 * one usage OID. Validate sums the chain status and refuses on revocation or any blocking error.
 * It then checks that the last chain element matches an embedded root byte for byte, and takes key
 * pins of the issuer, the authorities and the root. Each expected publisher is tried in order, and
 * the first that matches wins. IsTrustedTimestampAuthority uses the same Build with the Time
 * Stamping usage and no revocation check, and accepts only a chain with no errors.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalvaRa.Core.Updates;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// Validation d'un leaf <i>contre</i> les bundles embarqués via
/// <see cref="X509ChainTrustMode.CustomRootTrust"/> : toute racine hors du bundle est refusée.
/// </summary>
/// <remarks>
/// Les intermédiaires proviennent de la signature et du bundle local (<c>ExtraStore</c>).
/// Une révocation inconnue ou hors ligne est tolérée et signalée dans le résultat.
/// </remarks>
public static class PinnedChainValidator
{
    /// <summary>Délai maximal des récupérations CRL/OCSP.</summary>
    public static readonly TimeSpan RevocationTimeout = TimeSpan.FromSeconds(15);

    /// <summary>OID EKU <i>Code Signing</i> (1.3.6.1.5.5.7.3.3).</summary>
    public const string CodeSigningUsage = "1.3.6.1.5.5.7.3.3";

    /// <summary>OID EKU <i>Time Stamping</i> (1.3.6.1.5.5.7.3.8), requis du signataire RFC 3161.</summary>
    public const string TimeStampingUsage = "1.3.6.1.5.5.7.3.8";

    /// <summary>
    /// Erreurs de révocation tolérées : elles ne refusent pas la chaîne mais sont signalées dans le résultat.
    /// </summary>
    private const X509ChainStatusFlags SoftRevocationFlags =
        X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;

    /// <summary>Construit et valide la chaîne, puis recherche un éditeur attendu.</summary>
    public static AuthenticodeResult Validate(
        X509Certificate2 signer,
        IEnumerable<X509Certificate2> signatureCertificates,
        CodeSigningTrust trust,
        DateTimeOffset verificationTime,
        X509RevocationMode revocationMode)
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(signatureCertificates);
        ArgumentNullException.ThrowIfNull(trust);
        var subject = signer.SubjectName.Name;
        // A trust with nothing embedded is refused at once, before any chain is built, with
        // NoTrustConfigured as the failure.
        if (!trust.IsConfigured)
        {
            return AuthenticodeResult.Refused(AuthenticodeFailure.NoTrustConfigured,
                                              "No code signing root nor publisher is embedded in this build.",
                                              subject);
        }

        // Passing CodeSigningUsage sets the chain's application policy, so a signer without that
        // usage shows up as a status error. The using statement disposes the chain that Build
        // returns.
        using var chain = Build(signer, signatureCertificates, trust, verificationTime, revocationMode, CodeSigningUsage);
        // All status flags are combined with OR into one value; an empty ChainStatus gives
        // NoError.
        var status = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError,
                                                 (all, status) => all | status.Status);
        // Revoked is tested before the soft flags are masked off, so it gets its own failure kind
        // rather than UntrustedChain.
        if (status.HasFlag(X509ChainStatusFlags.Revoked))
        {
            return AuthenticodeResult.Refused(AuthenticodeFailure.Revoked,
                                              "A certificate of the signature is revoked.", subject);
        }
        // Masking removes only the tolerated revocation flags. For example,
        // OfflineRevocation|NotTimeValid leaves NotTimeValid and is refused, while
        // RevocationStatusUnknown alone leaves NoError. Fewer than two elements means the signer
        // has no issuer in the chain, and the check also keeps index 1 valid below.
        var blocking = status & ~SoftRevocationFlags;
        if (blocking != X509ChainStatusFlags.NoError || chain.ChainElements.Count < 2)
        {
            return AuthenticodeResult.Refused(AuthenticodeFailure.UntrustedChain,
                                              $"Chain refused ({blocking}).", subject);
        }
        // The byte comparison confirms that the chain's last element is exactly one of the
        // embedded roots, not just some certificate the platform chose as the anchor.
        var anchor = chain.ChainElements[^1].Certificate;
        if (!trust.Roots.Any(root => root.RawDataMemory.Span.SequenceEqual(anchor.RawDataMemory.Span)))
            return AuthenticodeResult.Refused(AuthenticodeFailure.UntrustedChain,
                                              "The chain does not end on an embedded root.", subject);

        // Element 1 is the signer's direct issuer.
        var issuerPin = CodeSigningTrust.KeyPinOf(chain.ChainElements[1].Certificate);
        var authorityPins = new List<string>();
        // Authority pins cover every element from the issuer up to and including the root.
        authorityPins.AddRange(chain.ChainElements.Skip(1)
                                                  .Select(element => CodeSigningTrust.KeyPinOf(element.Certificate)));
        var facts = new ChainFacts(issuerPin, authorityPins, CodeSigningTrust.KeyPinOf(anchor),
                                   UsagesOf(signer));
        var reasons = new List<string>();
        CodeSigningPublisher? publisher = null;
        // Publishers are tried in list order and the first with no mismatch is kept. Each failure
        // is recorded as "Name: reason" for the refusal detail.
        foreach (var expected in trust.Publishers)
        {
            var mismatch = Mismatch(expected, signer.SubjectName, facts);
            if (mismatch is null)
            {
                publisher = expected;
                break;
            }
            reasons.Add($"{expected.Name}: {mismatch}");
        }
        if (publisher is null)
        {
            return AuthenticodeResult.Refused(AuthenticodeFailure.UnexpectedPublisher,
                                              $"No expected publisher matches (issuer key {issuerPin}; " +
                                              string.Join("; ", reasons) + ").", subject);
        }
        // Tolerated revocation problems do not refuse the chain but are reported through
        // RevocationUnknown.
        var revocationUnknown = (status & SoftRevocationFlags) != 0;
        return new AuthenticodeResult(AuthenticodeFailure.None, subject,
                                      SigningTime: null, RevocationUnknown: revocationUnknown,
                                      UnsignedAccepted: false,
                                      Detail: $"Publisher {publisher.Name}.");
    }

    /// <summary>
    /// Le signataire de la contre-signature chaîne-t-il, avec l’usage <i>Time Stamping</i>,
    /// sans aucune erreur sur une racine embarquée ?
    /// </summary>
    public static bool IsTrustedTimestampAuthority(
        X509Certificate2 timestampSigner,
        IEnumerable<X509Certificate2> signatureCertificates,
        CodeSigningTrust trust,
        DateTimeOffset time)
    {
        ArgumentNullException.ThrowIfNull(timestampSigner);
        ArgumentNullException.ThrowIfNull(signatureCertificates);
        ArgumentNullException.ThrowIfNull(trust);
        // With no embedded root, nothing can anchor the chain, so false is returned without
        // building one.
        if (trust.Roots.Count == 0)
            return false;
        using var chain = Build(timestampSigner, signatureCertificates, trust, time,
                                X509RevocationMode.NoCheck, TimeStampingUsage);
        // This check is stricter than Validate: any status flag refuses, including the revocation
        // flags Validate tolerates.
        if (chain.ChainStatus.Any(status => status.Status != X509ChainStatusFlags.NoError) ||
            chain.ChainElements.Count < 2)
        {
            return false;
        }
        var anchor = chain.ChainElements[^1].Certificate;
        return trust.Roots.Any(root => root.RawDataMemory.Span.SequenceEqual(anchor.RawDataMemory.Span));
    }

    /// <summary>Le motif de rejet du candidat, ou <see langword="null"/> s’il correspond.</summary>
    private static string? Mismatch(CodeSigningPublisher publisher, X500DistinguishedName subject,
                                    ChainFacts facts)
    {
        // The checks run in a fixed order: subject, issuer, chain, root, then usages. The first
        // one that fails names the reason. An empty pin list skips its check.
        if (!SubjectNames.Matches(publisher.Subject, subject))
            return "subject";
        if (publisher.IssuerKeySha256.Count > 0 &&
            !publisher.IssuerKeySha256.Contains(facts.IssuerPin, StringComparer.Ordinal))
        {
            return "issuing authority";
        }
        // ChainKeySha256 is satisfied if any one of its pins appears anywhere from the issuer up
        // to the root.
        if (publisher.ChainKeySha256.Count > 0 &&
            !publisher.ChainKeySha256.Any(pin => facts.AuthorityPins.Contains(pin, StringComparer.Ordinal)))
        {
            return "authority of the chain";
        }
        if (publisher.RootKeySha256.Count > 0 &&
            !publisher.RootKeySha256.Contains(facts.RootPin, StringComparer.Ordinal))
        {
            return "root";
        }
        // Required usages are compared with the signer's own usage OIDs. A signer with no usage
        // extension gives an empty set, so every required usage is reported missing.
        var missing = publisher.RequiredEku.Where(usage => !facts.Usages.Contains(usage)).ToList();
        return missing.Count == 0 ? null : "usage " + string.Join(", ", missing) + " missing";
    }

    /// <summary>Les OID d’usage (EKU) du certificat.</summary>
    private static HashSet<string> UsagesOf(X509Certificate2 certificate)
    {
        // OIDs from all usage extensions are merged into one ordinal set, and null OID values are
        // skipped.
        var usages = new HashSet<string>(StringComparer.Ordinal);
        foreach (var extension in certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>())
        {
            foreach (var oid in extension.EnhancedKeyUsages)
            {
                if (oid.Value is not null)
                    usages.Add(oid.Value);
            }
        }
        return usages;
    }

    /// <summary>Chaîne ancrée sur les seules racines embarquées.</summary>
    private static X509Chain Build(
        X509Certificate2 leaf,
        IEnumerable<X509Certificate2> helpers,
        CodeSigningTrust trust,
        DateTimeOffset time,
        X509RevocationMode revocationMode,
        string usage)
    {
        var chain = new X509Chain
        {
            ChainPolicy =
            {
                TrustMode = X509ChainTrustMode.CustomRootTrust,
            },
        };
        // Only embedded roots go in the custom trust store. Signature certificates and embedded
        // intermediates go in ExtraStore, which is used to find a path, not to grant trust.
        chain.ChainPolicy.CustomTrustStore.AddRange(trust.Roots.ToArray());
        chain.ChainPolicy.ExtraStore.AddRange(helpers.Concat(trust.Intermediates).ToArray());
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid(usage));
        chain.ChainPolicy.RevocationMode = revocationMode;
        // ExcludeRoot checks revocation for the leaf and intermediates but not the root.
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        chain.ChainPolicy.UrlRetrievalTimeout = RevocationTimeout;
        // The caller's time is converted to UTC and validity periods are checked against it.
        // NoFlag means no chain error is ignored.
        chain.ChainPolicy.VerificationTime = time.UtcDateTime;
        chain.ChainPolicy.VerificationTimeIgnored = false;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        // The boolean result of Build is ignored; callers read ChainStatus and ChainElements
        // instead and must dispose the returned chain.
        chain.Build(leaf);
        return chain;
    }

    /// <summary>Empreintes de la chaîne observée.</summary>
    private sealed record ChainFacts(string IssuerPin, IReadOnlyList<string> AuthorityPins,
                                     string RootPin, HashSet<string> Usages);
}
