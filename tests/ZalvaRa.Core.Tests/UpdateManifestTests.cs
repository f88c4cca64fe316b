/*
 * Signs update manifests with a freshly generated key pair. UpdateManifestVerifier must accept a
 * manifest only for a matching key, the target's platform, architecture and channel, and a version
 * newer than the installed one, judged at a fixed clock value. UpdatePlanner decides whether to
 * install now and by what deadline. xUnit creates one instance per test and calls Dispose
 * afterwards, so each test gets its own signer, and it is released.
 */
using ZalvaRa.Core.Updates;

namespace ZalvaRa.Core.Tests;

public sealed class UpdateManifestTests : IDisposable
{
    /// <summary>
    /// Passed explicitly to Verify and Plan, so the validity window and the deadlines are
    /// deterministic.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The installed version is 1.1.0, and the host list holds the host of the download URI built
    /// in Signed.
    /// </summary>
    private static readonly UpdateTarget Target = new(UpdatePlatforms.Windows, UpdateArchitectures.X64,
        UpdateChannels.Stable, SemanticVersion.Parse("1.1.0"), ["updates.example.com"]);

    private readonly UpdateManifestSigner _signer = UpdateManifestSigner.Generate();

    private readonly UpdateSigningKey _key;

    /// <summary>
    /// Tests cannot start unless the signer's public key parses into a verification key.
    /// </summary>
    public UpdateManifestTests() => Assert.True(UpdateSigningKey.TryParse(_signer.PublicKeyPair, out _key!));

    public void Dispose() => _signer.Dispose();

    /// <summary>
    /// The validity runs from one hour before Now to two days after it, so Now falls inside. The
    /// hash text is 64 characters long and the size is 1024.
    /// </summary>
    private byte[] Signed(string version = "1.2.0") => UpdateManifestWriter.Sign(new UpdateManifestContent(
        version, UpdatePlatforms.Windows, UpdateArchitectures.X64, UpdateChannels.Stable,
        new Uri("https://updates.example.com/zalvara-" + version + ".msi"), new string('a', 64), 1024,
        null, false, Now.AddHours(-1), Now.AddDays(2), null), _signer);

    [Fact]
    public void SignedManifestVerifiesForItsTarget()
    {
        // Verifies against the matching key, for the shared target, at Now.
        var verification = UpdateManifestVerifier.Verify(Signed(), [_key], Target, null, Now);

        // The rejection reason is shown as the failure message if the manifest is not applicable.
        Assert.True(verification.IsApplicable, verification.Rejection.ToString());
        Assert.Equal(SemanticVersion.Parse("1.2.0"), verification.Manifest.Version);
        Assert.Equal(_signer.KeyId, verification.Manifest.KeyId);
        // The manifest was signed without the mandatory flag, so it is not mandatory for 1.1.0.
        Assert.False(verification.Manifest.IsMandatoryFor(Target.InstalledVersion));
    }

    [Fact]
    public void ManifestOfAnotherKeyOrNotNewerIsNotApplicable()
    {
        // A second, unrelated signer supplies the only trusted key, so the manifest's signer is
        // unknown.
        using var other = UpdateManifestSigner.Generate();
        Assert.True(UpdateSigningKey.TryParse(other.PublicKeyPair, out var otherKey));

        Assert.Equal(UpdateManifestRejection.UnknownKey,
            UpdateManifestVerifier.Verify(Signed(), [otherKey], Target, null, Now).Rejection);
        // A version equal to the installed one is refused as NotNewer.
        Assert.Equal(UpdateManifestRejection.NotNewer,
            UpdateManifestVerifier.Verify(Signed("1.1.0"), [_key], Target, null, Now).Rejection);
    }

    [Fact]
    public void PlanWaitsForTheConnectedTunnelUntilTheDeadline()
    {
        var firstSeen = Now.AddHours(-1);

        // First seen one hour before Now, so the 4-hour window ends at Now+3h. With both flags
        // true at Now, the planner waits for that deadline. At Now+3h the deadline is reached
        // exactly and it installs. With both flags false it installs at once, with the 3-day span
        // as the deadline.
        var waiting = UpdatePlanner.Plan(true, firstSeen, true, TimeSpan.FromHours(4), TimeSpan.FromDays(3), Now);
        var due = UpdatePlanner.Plan(true, firstSeen, true, TimeSpan.FromHours(4), TimeSpan.FromDays(3), Now.AddHours(3));
        var idle = UpdatePlanner.Plan(false, firstSeen, false, TimeSpan.FromHours(4), TimeSpan.FromDays(3), Now);

        Assert.False(waiting.InstallNow);
        Assert.Equal(firstSeen.AddHours(4), waiting.Deadline);
        Assert.True(due.InstallNow);
        Assert.True(idle.InstallNow);
        Assert.Equal(firstSeen.AddDays(3), idle.Deadline);
    }
}
