/*
 * Checks an opened update package in a fixed order and stops at the first failure. It compares
 * size, digest, signature result and installer properties. Any expectation that is null is
 * skipped. The returned PackageVerification carries the rejection reason together with whatever
 * certificate result and package info were obtained up to that point.
 */
using System.IO;
using System.Security.Cryptography;
using ZalvaRa.Core.Updates;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// Size and SHA-256 read through the handle, then Authenticode, then the Windows Installer
/// properties against the expectations.
/// </summary>
public sealed class UpdatePackageVerifier
{
    private readonly IAuthenticodeVerifier _authenticode;
    private readonly IMsiInspector _inspector;

    public UpdatePackageVerifier(IAuthenticodeVerifier authenticode, IMsiInspector inspector)
    {
        ArgumentNullException.ThrowIfNull(authenticode);
        ArgumentNullException.ThrowIfNull(inspector);
        _authenticode = authenticode;
        _inspector = inspector;
    }

    public PackageVerification Verify(OpenedPackage package, PackageExpectations expected)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(expected);
        var actualSize = RandomAccess.GetLength(package.Handle);
        // The size check needs no content read, so a mismatch returns before any hashing.
        if (expected.SizeBytes is { } sizeBytes && actualSize != sizeBytes)
            return new PackageVerification(PackageRejection.SizeMismatch, null, null, $"Size {actualSize}, expected {sizeBytes}.");
        // HashOf yields lowercase hex and the comparison is ordinal, so the expected digest must
        // also be lowercase hex to match.
        if (expected.Sha256 is { } sha && !string.Equals(HashOf(package), sha, StringComparison.Ordinal))
        {
            return new PackageVerification(PackageRejection.DigestMismatch, null, null,
                "The SHA-256 differs from the signed manifest.");
        }
        // From here on every outcome, including the rejections below, carries this certificate
        // result.
        var certificate = _authenticode.Verify(package.Path, package.Handle);
        if (!certificate.IsTrusted)
            return new PackageVerification(PackageRejection.SignatureRefused, certificate, null, $"{certificate.Failure}: {certificate.Detail}");
        MsiPackageInfo info;
        try
        {
            info = _inspector.Read(package.Path);
        }
        catch (InvalidDataException ex)
        {
            // Only InvalidDataException becomes NotAPackage; any other exception from the
            // inspector reaches the caller.
            return new PackageVerification(PackageRejection.NotAPackage, certificate, null, ex.Message);
        }
        // A package with no parseable UpgradeCode gives null here, which never equals a set
        // expectation and is rejected as ForeignProduct.
        if (expected.UpgradeCode is { } upgradeCode && info.UpgradeCode != upgradeCode)
            return new PackageVerification(PackageRejection.ForeignProduct, certificate, info,
                $"UpgradeCode {info.UpgradeCode} is not the one of the installed product.");
        if (expected.ProductVersion is { } productVersion
            && !string.Equals(info.ProductVersion, productVersion, StringComparison.Ordinal))
        {
            return new PackageVerification(PackageRejection.VersionMismatch, certificate, info,
                $"ProductVersion {info.ProductVersion}, expected {productVersion}.");
        }
        return new PackageVerification(PackageRejection.None, certificate, info, null);
    }

    public static string HashOf(OpenedPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long offset = 0;
        int read;
        // RandomAccess.Read takes an explicit offset, so hashing neither depends on nor moves a
        // shared file position; the loop ends when a read returns 0 at end of file.
        while ((read = RandomAccess.Read(package.Handle, buffer, offset)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            offset += read;
        }
        // The 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
