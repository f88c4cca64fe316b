/*
 * Covers building and reading deployment packages. DeploymentManifest produces the tunnel claims,
 * which are signed as a compact JWS with a P-256 publisher key and sealed in an envelope to the
 * device's P-256 key. DeploymentPackage.Read then opens and verifies them against the pinned trust
 * key at a fixed clock. Each test instance creates its own device key, signing key and trust key,
 * and Dispose releases the first two. Claim-level tests call ParseClaims directly to check
 * validation issues and the member paths they report.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Crypto.Jose;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Core.Tests;

public sealed class DeploymentTests : IDisposable
{
    /// <summary>
    /// Fixed clock given to Complete and to every read, so validity checks do not depend on when
    /// the tests run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private readonly DeploymentPrivateKey _device = DeploymentPrivateKey.FromKey(ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));

    private readonly ECDsa _signer;

    private readonly PolicyTrustKey _trust;

    public DeploymentTests()
    {
        // The trust key is parsed from the public half of the same material whose private PEM
        // becomes the signer, so signatures made with _signer verify against _trust.
        var material = P256KeyMaterial.Generate();
        _signer = P256KeyMaterial.LoadSigningKey(material.PrivateKeyPem);
        Assert.True(PolicyTrustKey.TryParse(material.PublicKeyBase64, out _trust!));
    }

    public void Dispose()
    {
        _device.Dispose();
        _signer.Dispose();
    }

    /// <summary>The claims the packaging side writes for one tunnel.</summary>
    private static string Manifest(string endpoint = "vpn.example.net:51820", bool peerKeyAsPrivateKey = false)
    {
        using var device = Curve25519KeyGenerator.Generate();
        using var server = Curve25519KeyGenerator.Generate();
        // peerKeyAsPrivateKey puts the server's public key into the PrivateKey field.
        // PeerKeyPastedAsPrivateKeyIsReported expects this mistake to be flagged.
        var spec = new DeploymentTunnelSpec
        {
            DisplayName = "Office",
            PrivateKey = (peerKeyAsPrivateKey ? server.PublicKey : device.PrivateKey).ToBase64String(),
            Addresses = ["10.8.0.2/32"],
            PeerPublicKey = server.PublicKey.ToBase64String(),
            Endpoint = endpoint,
            AllowedIps = ["10.8.0.0/24"],
            Connect = true,
        };
        // Complete adds serial 7, the issue time and the token id "token-7" to the manifest built
        // from the spec under the default policy.
        return DeploymentManifest.Complete(DeploymentManifest.FromSpecs(TunnelPolicy.Default, [spec]), 7, Now, null, "token-7");
    }

    private string Seal(string manifest)
    {
        var token = CompactJws.Sign(DeploymentPackage.Type, Encoding.UTF8.GetBytes(manifest), _signer);
        Assert.True(DeploymentPublicKey.TryParse(_device.PublicKeyBase64(), out var recipient));
        return DeploymentEnvelope.Seal(token, recipient);
    }

    /// <summary>
    /// The fourth argument is true here. UnsignedPackageNeedsAllowUnsignedAndNoRequiredSignature
    /// shows that this refuses unsigned packages even when allowUnsigned is set.
    /// </summary>
    private DeploymentReadResult Read(string package, bool allowUnsigned = false)
        => DeploymentPackage.Read(package, [_device], [_trust], true, allowUnsigned, Now);

    [Fact]
    public void PackageSealedForTheDeviceIsReadBack()
    {
        var result = Read(Seal(Manifest()));

        Assert.True(result.Succeeded, result.Detail);
        using var content = result.Content;
        Assert.Equal(7, content.Serial);
        Assert.Equal("token-7", content.TokenId);
        Assert.True(content.IsSigned);
        Assert.Equal(_trust.KeyId, content.SignerKeyId);
        var tunnel = Assert.Single(content.Tunnels);
        Assert.Equal("Office", tunnel.Configuration.EffectiveDisplayName);
        Assert.Equal("vpn.example.net:51820", tunnel.Configuration.Peers[0].Endpoint);
        // Locked comes out true although the spec sets only Connect, and the locked tunnel also
        // appears by display name in the effective policy.
        Assert.True(tunnel.Locked);
        Assert.True(tunnel.Connect);
        Assert.Equal(["Office"], content.EffectivePolicy().LockedTunnels);
    }

    [Fact]
    public void EnvelopeHandsOutTheInstallOptionsHeader()
    {
        Assert.True(DeploymentPublicKey.TryParse(_device.PublicKeyBase64(), out var recipient));

        // The third Seal argument travels next to the inner token and comes back out of TryOpen as
        // options. Both dotted texts return with a null error.
        var error = DeploymentEnvelope.TryOpen(DeploymentEnvelope.Seal("a.b.c", recipient, "x.y.z"), [_device],
            out var inner, out var options, out _);

        Assert.Null(error);
        Assert.Equal("a.b.c", inner);
        Assert.Equal("x.y.z", options);
    }

    [Fact]
    public void AlteredPackageDoesNotOpen()
    {
        var parts = Seal(Manifest()).Split('.');
        // Changes the first character of the fourth dot-separated part between A and B, altering
        // one Base64url character. Reading then fails at decryption, not at a later stage.
        parts[3] = (parts[3][0] == 'A' ? "B" : "A") + parts[3][1..];

        Assert.Equal(DeploymentErrors.DecryptionFailed, Read(string.Join('.', parts)).Error);
    }

    [Fact]
    public void UnsignedPackageNeedsAllowUnsignedAndNoRequiredSignature()
    {
        // Builds a header with alg none, an empty kid and the deployment type, and leaves the
        // signature segment after the final dot empty.
        var header = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"kid\":\"\",\"typ\":\"zalvara-deployment+jwt\"}"));
        var token = header + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Manifest())) + ".";
        Assert.True(DeploymentPublicKey.TryParse(_device.PublicKeyBase64(), out var recipient));
        var package = DeploymentEnvelope.Seal(token, recipient);

        // No trust keys, signature not required and allowUnsigned set: of the three combinations
        // tried here, this is the only one that accepts the package.
        var unsigned = DeploymentPackage.Read(package, [_device], [], false, true, Now);

        // Setting allowUnsigned alone does not help while a signature is required, and dropping
        // allowUnsigned refuses as well.
        Assert.Equal(DeploymentErrors.SignatureInvalid, Read(package, allowUnsigned: true).Error);
        Assert.Equal(DeploymentErrors.SignatureInvalid, DeploymentPackage.Read(package, [_device], [], false, false, Now).Error);
        Assert.True(unsigned.Succeeded, unsigned.Detail);
        Assert.False(unsigned.Content.IsSigned);
        unsigned.Content.Dispose();
    }

    [Fact]
    public void InvalidTunnelIsReportedByItsMember()
    {
        var manifest = Manifest(endpoint: "not an endpoint");

        // ParseClaims takes the manifest bytes directly, with no envelope or signature involved.
        var result = DeploymentPackage.ParseClaims(Encoding.UTF8.GetBytes(manifest), Now);

        Assert.Equal(DeploymentErrors.Invalid, result.Error);
        // Issues name the failing member by a JSON-style path such as tunnels[0].endpoint,
        // together with a message code.
        Assert.Contains(new DeploymentIssue("tunnels[0].endpoint", "Tunnel_EndpointInvalid"), result.Issues);
    }

    [Fact]
    public void PeerKeyPastedAsPrivateKeyIsReported()
    {
        var result = DeploymentPackage.ParseClaims(Encoding.UTF8.GetBytes(Manifest(peerKeyAsPrivateKey: true)), Now);

        Assert.Equal([new DeploymentIssue("tunnels[0].privateKey", "Deploy_PrivateKeyIsPeerKey")], result.Issues);
    }

    [Fact]
    public void UnknownMemberIsReportedByItsPath()
    {
        // Inserts an unknown "port" member before endpoint by text replacement. Every occurrence
        // of the exact text "endpoint": would get one, so the single-issue assert also depends on
        // it appearing once.
        var manifest = Manifest().Replace("\"endpoint\":", "\"port\":1,\"endpoint\":", StringComparison.Ordinal);

        var result = DeploymentPackage.ParseClaims(Encoding.UTF8.GetBytes(manifest), Now);

        var issue = Assert.Single(result.Issues);
        Assert.Equal("Deploy_KeyUnknownOrInvalid", issue.Code);
        // Only the path prefix is checked; this test does not fix the exact path reported for the
        // unknown member.
        Assert.StartsWith("tunnels[0]", issue.Path, StringComparison.Ordinal);
    }
}
