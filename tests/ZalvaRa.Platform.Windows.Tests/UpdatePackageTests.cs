/*
 * Exercises UpdatePackageStore and UpdatePackageVerifier with an HTTP handler that serves 100,000
 * random bytes, plus an Authenticode verifier and MSI inspector whose results each test sets.
 * DownloadAsync runs the store against that handler and returns the opened package, and Verify
 * checks it against expectations of that size, a given SHA-256, version 1.4.0 and the class's
 * upgrade code. The tests fix the order of verdicts: a digest mismatch is reported over an
 * unsigned package, and a refused signature over a foreign product.
 */
using System.Net;
using System.Security.Cryptography;
using ZalvaRa.Core.Updates;
using ZalvaRa.Platform.Windows.Updates;
using ZalvaRa.Tests;

namespace ZalvaRa.Platform.Windows.Tests;

public sealed class UpdatePackageTests : IDisposable
{
    /// <summary>
    /// Static, so the handler, the manifest's size and each expected digest all see the same bytes
    /// throughout the class.
    /// </summary>
    private static readonly byte[] Package = RandomNumberGenerator.GetBytes(100_000);
    /// <summary>
    /// The inspector reports this upgrade code by default, matching the code Verify expects.
    /// </summary>
    private static readonly Guid UpgradeCode = Guid.NewGuid();

    private readonly string _folder = Directory.CreateTempSubdirectory("zalvara-win-").FullName;
    private readonly FixedAuthenticodeVerifier _authenticode = new();
    private readonly FixedMsiInspector _msi = new() { Package = new MsiPackageInfo(UpgradeCode, "1.4.0", "ZalvaRa") };

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task ADownloadedPackageIsVerifiedAgainstItsManifest()
    {
        // The store's download succeeds even when the manifest's digest is wrong, as the next test
        // shows, so the hash is judged in Verify.
        using var package = await DownloadAsync(Manifest(Convert.ToHexStringLower(SHA256.HashData(Package))));

        var verification = Verify(package, Convert.ToHexStringLower(SHA256.HashData(Package)));

        Assert.True(verification.IsValid, verification.Detail);
        // The stored name comes from the manifest's version and architecture, not from the file
        // name in its URL.
        Assert.Equal(Path.Combine(_folder, "update-1.4.0-x64.msi"), package.Path);
        // No partial .download file is left once the package is complete.
        Assert.Empty(Directory.EnumerateFiles(_folder, "*.download"));
    }

    [Fact]
    public async Task APackageWhoseHashDiffersIsRefusedBeforeItsSignatureIsRead()
    {
        // Sixty-four zeros is a well-formed SHA-256 hex string that does not match the random
        // package.
        var other = new string('0', 64);
        using var package = await DownloadAsync(Manifest(other));
        // An unsigned verdict is ready, yet the result is DigestMismatch, so the digest is checked
        // before the signature.
        _authenticode.Result = AuthenticodeResult.Refused(AuthenticodeFailure.NotSigned, "The package is not signed.");

        Assert.Equal(PackageRejection.DigestMismatch, Verify(package, other).Rejection);
    }

    [Fact]
    public async Task APackageOfAnotherPublisherOrProductIsRefused()
    {
        var sha = Convert.ToHexStringLower(SHA256.HashData(Package));
        using var package = await DownloadAsync(Manifest(sha));

        // A new upgrade code and product name differ from what Verify expects; with the default
        // signature verdict this gives ForeignProduct.
        _msi.Package = new MsiPackageInfo(Guid.NewGuid(), "1.4.0", "Other");
        Assert.Equal(PackageRejection.ForeignProduct, Verify(package, sha).Rejection);
        // Once the signature is also refused, SignatureRefused wins over the foreign product.
        _authenticode.Result = AuthenticodeResult.Refused(AuthenticodeFailure.UnexpectedPublisher, "No expected publisher.");
        Assert.Equal(PackageRejection.SignatureRefused, Verify(package, sha).Rejection);
    }

    [Fact]
    public async Task AMissingPackageLeavesNothingBehind()
    {
        var store = new UpdatePackageStore(_folder, protectFiles: false);
        using var http = new HttpClient(new Server(HttpStatusCode.NotFound));

        var (package, result) = await store.DownloadAsync(Manifest(new string('0', 64)), new UpdateHttpClient(http),
            ["updates.example"], CancellationToken.None);

        Assert.Null(package);
        Assert.Equal(UpdateFetchFailure.PackageMissing, result.Failure);
        // A 404 leaves the folder empty, with no partial download file.
        Assert.Empty(Directory.EnumerateFiles(_folder));
    }

    private PackageVerification Verify(OpenedPackage package, string sha)
        => new UpdatePackageVerifier(_authenticode, _msi).Verify(package, new PackageExpectations(Package.Length, sha, "1.4.0", UpgradeCode));

    private async Task<OpenedPackage> DownloadAsync(UpdateManifest manifest)
    {
        using var http = new HttpClient(new Server(HttpStatusCode.OK));
        var (package, result) = await new UpdatePackageStore(_folder, protectFiles: false)
            .DownloadAsync(manifest, new UpdateHttpClient(http), ["updates.example"], CancellationToken.None);
        Assert.True(result.Succeeded, result.Detail);
        return package!;
    }

    /// <summary>
    /// Only the digest varies between tests; the size is Package.Length and the two timestamps run
    /// from now to thirty days on.
    /// </summary>
    private static UpdateManifest Manifest(string sha) => new(
        SemanticVersion.Parse("1.4.0"), "windows", "x64", "stable", new Uri("https://updates.example/zalvara-1.4.0.msi"),
        sha, Package.Length, null, false, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30), null, "key-1");

    /// <summary>The update server: the package, or the status given.</summary>
    private sealed class Server(HttpStatusCode status) : HttpMessageHandler
    {
        /// <summary>
        /// Every request gets the same answer whatever its URL: on 200 the body is the package,
        /// otherwise an empty string.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(status)
            {
                Content = status == HttpStatusCode.OK ? new ByteArrayContent(Package) : new StringContent(""),
            });
    }
}
