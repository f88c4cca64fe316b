/*
 * Checks two envelopes. An install key seals a deployment package under an edition string and
 * opens it again, and an enrolment code derives the content key for EnrollmentEnvelope. Tests
 * confirm that neither key kind is accepted as the other, and that wrong keys, altered headers and
 * newer content versions are refused with their error codes.
 */
using System.Security.Cryptography;
using System.Text;
using Torrotia.Licences.Contrats;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.InstallKeys;

namespace ZalvaRa.Core.Tests;

public sealed class InstallKeyTests
{
    /// <summary>
    /// Edition string bound into every envelope here; opening must use the same value.
    /// </summary>
    private const string Edition = "Acme.Vpn";

    /// <summary>A package-shaped text: the install-key envelope carries only deployment packages.</summary>
    private static string Package()
    {
        // The P-256 key only supplies a recipient. The package is never opened, so the inner text
        // a.b.c carries no meaning.
        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        Assert.True(DeploymentPublicKey.TryParse(Convert.ToBase64String(device.ExportSubjectPublicKeyInfo()), out var recipient));
        return DeploymentEnvelope.Seal("a.b.c", recipient);
    }

    /// <summary>An enrolment code as the issuing side makes it: a product key of the enrolment product.</summary>
    private static EnrollmentCode NewCode()
    {
        // A product key of the enrolment product must parse as an EnrollmentCode.
        Assert.True(EnrollmentCode.TryParse(ProductKey.Generate(EnrollmentCodeProduct.Number), out var code));
        return code;
    }

    [Fact]
    public void InstallKeyIsNotAnEnrollmentCode()
    {
        var key = InstallKey.Generate().ToCanonicalString();

        // Inspect accepts the lower-cased canonical string, so install-key input ignores case.
        // EnrollmentCode reports the same key as WrongKeyOrProduct.
        Assert.Equal(InstallKeyInputStatus.Valid, InstallKey.Inspect(key.ToLowerInvariant()));
        Assert.Equal(InstallKeyInputStatus.WrongKeyOrProduct, EnrollmentCode.Inspect(key));
        Assert.False(EnrollmentCode.TryParse(key, out _));
    }

    [Fact]
    public void PackageSealedForAnInstallKeyOpensWithIt()
    {
        var key = InstallKey.Generate();
        var package = Package();
        var envelope = InstallKeyEnvelope.Seal(package, key, Edition);
        // Re-parses the canonical string into the key as a user would type it; opening with that
        // key returns the original package text.
        Assert.True(InstallKey.TryParse(key.ToCanonicalString(), out var typed));

        var error = InstallKeyEnvelope.TryOpen(envelope, typed, Edition, out var opened, out var detail);

        Assert.Null(error);
        Assert.Equal(package, opened);
        // ConfContentDetector recognises the sealed text as an install-key package.
        Assert.Equal(ConfContentKinds.InstallKeyPackage, ConfContentDetector.Detect(envelope));
    }

    [Fact]
    public void WrongInstallKeyDoesNotOpen()
    {
        var envelope = InstallKeyEnvelope.Seal(Package(), InstallKey.Generate(), Edition);

        // A different freshly generated key fails with KeyIncorrect and leaves the package null.
        Assert.Equal(InstallKeyErrors.KeyIncorrect, InstallKeyEnvelope.TryOpen(envelope, InstallKey.Generate(), Edition, out var package, out _));
        Assert.Null(package);
    }

    [Fact]
    public void AlteredInstallKeyHeaderIsRefused()
    {
        var envelope = InstallKeyEnvelope.Seal(Package(), InstallKey.Generate(), Edition);

        // Replaces everything before the first dot and keeps the rest. The key is also wrong, yet
        // the error is UnexpectedType, so the header is checked before the key.
        Assert.Equal(InstallKeyErrors.UnexpectedType,
            InstallKeyEnvelope.TryOpen("e30" + envelope[envelope.IndexOf('.')..], InstallKey.Generate(), Edition, out _, out _));
    }

    [Fact]
    public void EnrollmentEnvelopeOpensWithItsCode()
    {
        var code = NewCode();
        // The edition passes through EnrollmentCode.Edition here, and Seal and TryOpen must both
        // use that same derived value.
        var edition = EnrollmentCode.Edition(Edition);
        // The content key is derived from the code and edition, and 12 fresh random bytes go in as
        // the third argument.
        var envelope = EnrollmentEnvelope.Seal("{\"version\":2,\"tenant\":\"acme\"}",
            InstallKeyDerivation.DeriveContentKey(code, edition), RandomNumberGenerator.GetBytes(12));

        var error = EnrollmentEnvelope.TryOpen(envelope, code, edition, out var content, out var version, out _);

        Assert.Null(error);
        Assert.Equal(2, version);
        Assert.Contains("acme", content, StringComparison.Ordinal);
        // Another code derives a different key and fails with KeyIncorrect.
        Assert.Equal(EnrollmentErrors.KeyIncorrect, EnrollmentEnvelope.TryOpen(envelope, NewCode(), edition, out _, out _, out _));
    }

    [Fact]
    public void EnrollmentContentOfANewerVersionIsRefused()
    {
        var code = NewCode();
        // The raw Edition is used for both derivation and opening, which works because both sides
        // agree. Version 3 is refused, while the previous test shows version 2 opening.
        var envelope = EnrollmentEnvelope.Seal("{\"version\":3}",
            InstallKeyDerivation.DeriveContentKey(code, Edition), RandomNumberGenerator.GetBytes(12));

        Assert.Equal(EnrollmentErrors.VersionUnsupported, EnrollmentEnvelope.TryOpen(envelope, code, Edition, out var content, out _, out _));
        Assert.Null(content);
    }
}
