/*
 * Builds a throwaway service data folder for tests, along with the keys that go with it. The
 * constructor makes a fresh temporary directory, lays the data paths, tunnel store and policy
 * store over it, and generates a P-256 ECDSA signer and a P-256 ECDH device key. Package signs a
 * deployment token with the signer and seals it for the device key. Installer reads the private
 * half of that same key from DeviceKeyPem, and TrustSignerAsync writes the signer's public key as
 * the policy trust.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Crypto.Jose;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Policy;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Setup;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Tests;

/// <summary>
/// The service's data folder under a temporary directory, with the stores Program.cs builds over
/// it (the protected file system and the DPAPI encoder doubled), an organisation's policy signer
/// and this device's deployment key.
/// </summary>
internal sealed class ServiceData : IDisposable
{
    public ServiceData()
    {
        // Each instance gets its own new directory with the "zalvara-" prefix, so two instances
        // never share files.
        Paths = new WindowsDataPaths(Vendor, Directory.CreateTempSubdirectory("zalvara-").FullName);
        Tunnels = new DpapiTunnelStore(Paths.Tunnels, new NameBoundEncoder(), Files);
        Policy = new FilePolicyStore(Paths, Files, []);
        var signer = P256KeyMaterial.Generate();
        // Signer is an ECDsa loaded from the generated private PEM; Dispose releases it.
        Signer = P256KeyMaterial.LoadSigningKey(signer.PrivateKeyPem);
        SignerPublicKey = signer.PublicKeyBase64;
        // Only the PKCS#8 PEM and the parsed public key outlive this ECDH object, which is
        // disposed when the constructor ends.
        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        DeviceKeyPem = device.ExportPkcs8PrivateKeyPem();
        // The SubjectPublicKeyInfo is base64-encoded and parsed; if parsing fails, the test fails
        // here.
        Assert.True(DeploymentPublicKey.TryParse(Convert.ToBase64String(device.ExportSubjectPublicKeyInfo()), out var recipient));
        Device = recipient;
    }

    public static VendorProfile Vendor { get; } = VendorProfile.FromAssembly(typeof(TunnelManager).Assembly);

    public PlainFileSystem Files { get; } = new();

    public WindowsDataPaths Paths { get; }

    public DpapiTunnelStore Tunnels { get; }

    public FilePolicyStore Policy { get; }

    public ECDsa Signer { get; }

    public string SignerPublicKey { get; }

    public string DeviceKeyPem { get; }

    public DeploymentPublicKey Device { get; }

    /// <summary>The installer as Program.cs builds it; the deployment keys are the device's.</summary>
    public PackageInstaller Installer() => new(
        Tunnels, Policy, new CoreKeyPairGenerator(),
        () => EmbeddedKeys.ParseDeploymentKeys(Encoding.ASCII.GetBytes(DeviceKeyPem)),
        TimeProvider.System, NullLogger<PackageInstaller>.Instance, new PackageTunnelRecord(Files, Paths.PolicyState));

    /// <summary>Anchors the organisation's signer as the device's policy trust.</summary>
    public Task TrustSignerAsync() => Policy.WriteTrustAsync(
        new PolicyTrustDocument { Keys = [SignerPublicKey], RequireSignature = true }, CancellationToken.None);

    /// <summary>
    /// A deployment package as the organisation seals it: the signed token of one tunnel with its
    /// signed policy, encrypted for <paramref name="recipient"/> (this device by default).
    /// </summary>
    public string Package(long serial = 7, string name = "Office", DateTimeOffset? expiresAt = null,
        bool signed = true, DeploymentPublicKey? recipient = null)
    {
        using var tunnel = Curve25519KeyGenerator.Generate();
        using var server = Curve25519KeyGenerator.Generate();
        // Ten minutes before now serves as the issue time of both the package and its policy
        // token.
        var now = DateTimeOffset.UtcNow.AddMinutes(-10);
        var spec = new DeploymentTunnelSpec
        {
            DisplayName = name,
            PrivateKey = tunnel.PrivateKey.ToBase64String(),
            Addresses = ["10.8.0.2/32"],
            PeerPublicKey = server.PublicKey.ToBase64String(),
            Endpoint = "vpn.example.net:51820",
            AllowedIps = ["10.8.0.0/24"],
            Connect = true,
        };
        // The claims are the default-policy manifest for the one spec, completed with the serial,
        // time, expiry and an id such as "token-7" for the default serial 7.
        var claims = System.Text.Json.Nodes.JsonNode.Parse(DeploymentManifest.Complete(
            DeploymentManifest.FromSpecs(TunnelPolicy.Default, [spec]), serial, now, expiresAt, "token-" + serial))!;
        string token;
        if (signed)
        {
            // The embedded policy locks the tunnel by its display name and carries the same
            // serial, issue time and expiry.
            claims["policyToken"] = PolicyJwt.Sign(TunnelPolicy.Default with { LockedTunnels = [name] }, Signer,
                "organisation", serial, now, expiresAt);
            token = CompactJws.Sign(DeploymentPackage.Type, Encoding.UTF8.GetBytes(claims.ToJsonString()), Signer);
        }
        else
        {
            // Unsigned form: a base64url header naming alg none with an empty kid, then the
            // claims, then an empty third segment after the trailing dot.
            token = Base64(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"kid\":\"\",\"typ\":\"" + DeploymentPackage.Type + "\"}"))
                + "." + Base64(Encoding.UTF8.GetBytes(claims.ToJsonString())) + ".";
        }

        return DeploymentEnvelope.Seal(token, recipient ?? Device);
    }

    public async Task<IReadOnlyList<string>> TunnelNamesAsync() =>
        (await new TunnelCatalog(Tunnels).ListAsync(CancellationToken.None)).Select(entry => entry.DisplayName).ToList();

    public void Dispose()
    {
        Signer.Dispose();
        Policy.Dispose();
        // Deletes the folder one level above Paths.Root, recursively.
        Directory.Delete(Path.GetDirectoryName(Paths.Root)!, recursive: true);
    }

    private static string Base64(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);
}
