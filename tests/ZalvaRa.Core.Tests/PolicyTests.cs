/*
 * Checks signed policy tokens and trust renewals. A P-256 publisher key signs a TunnelPolicy with
 * an issuer, a serial and validity times, and PolicyJwt.Verify checks the result against pinned
 * trust keys at a fixed clock. Further tests cover untrusted keys, expiry, tokens of another type,
 * local resolution with a minimum serial, and TrustRenewal tokens that name new keys and the
 * anchor set they replace.
 */
using System.Security.Cryptography;
using System.Text;
using ZalvaRa.Core.Crypto.Jose;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Core.Tests;

public sealed class PolicyTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Restrictive rules plus one locked tunnel, so that the verified copy can be told apart from
    /// the defaults.
    /// </summary>
    private static readonly TunnelPolicy Policy = TunnelPolicy.Restrictive with { LockedTunnels = ["Office"] };

    /// <summary>A publisher key as the product issues it, and its pinned public half.</summary>
    private static (ECDsa Key, PolicyTrustKey Trust) NewKey()
    {
        // The trust key is the public half of the material whose private PEM becomes the signing
        // key.
        var material = P256KeyMaterial.Generate();
        Assert.True(PolicyTrustKey.TryParse(material.PublicKeyBase64, out var trust));
        return (P256KeyMaterial.LoadSigningKey(material.PrivateKeyPem), trust);
    }

    [Fact]
    public void SignedPolicyVerifiesWithItsSerialAndIssuer()
    {
        var (key, trust) = NewKey();
        // Serial 3, valid from now until one day later.
        var token = PolicyJwt.Sign(Policy, key, "acme", 3, Now, Now.AddDays(1));

        // Verify must accept a trailing CRLF after the token.
        var result = PolicyJwt.Verify(token + "\r\n", [trust], Now);

        Assert.True(result.Succeeded, result.Detail);
        Assert.Equal(3, result.Policy.Serial);
        Assert.Equal("acme", result.Issuer);
        Assert.Equal(trust.KeyId, result.KeyId);
        Assert.Equal(["Office"], result.Policy.LockedTunnels);
        Assert.Equal(PolicyAudiences.Nobody, result.Policy.AudienceOf("connect"));
    }

    [Fact]
    public void PolicyOfAnUntrustedKeyIsRefused()
    {
        var (key, _) = NewKey();
        // The signer and the trust key come from two separate generations, so the signature cannot
        // match.
        var (_, trust) = NewKey();

        var result = PolicyJwt.Verify(PolicyJwt.Sign(Policy, key, "acme", 3, Now, null), [trust], Now);

        Assert.Equal("policy_signature_invalid", result.Error);
    }

    [Fact]
    public void ExpiredPolicyIsRefused()
    {
        var (key, trust) = NewKey();
        // The validity window ended one day before the check time.
        var token = PolicyJwt.Sign(Policy, key, "acme", 3, Now.AddDays(-2), Now.AddDays(-1));

        Assert.Equal("policy_expired", PolicyJwt.Verify(token, [trust], Now).Error);
    }

    [Fact]
    public void TokenOfAnotherTypeIsNotAPolicy()
    {
        var (key, trust) = NewKey();
        // A correctly signed token of the install-options type is refused as policy_invalid, not
        // as a signature error.
        var token = InstallOptionsToken.Sign(InstallationPolicy.Empty, key, 1, Now, null);

        Assert.Equal("policy_invalid", PolicyJwt.Verify(token, [trust], Now).Error);
    }

    [Fact]
    public void LocalSignedPolicyResolvesAndAnOlderSerialRestricts()
    {
        var (key, trust) = NewKey();
        var local = Encoding.ASCII.GetBytes(PolicyJwt.Sign(Policy, key, "acme", 3, Now, null));
        var settings = new PolicyTrustSettings([trust], false, null);

        // The fourth argument is the lowest serial accepted. Serial 3 resolves with a minimum of 3
        // and is rolled back with a minimum of 4, which falls back to the restrictive policy.
        var resolved = PolicyResolver.Resolve(settings, local, null, 3, Now);
        var rolledBack = PolicyResolver.Resolve(settings, local, null, 4, Now);

        Assert.Equal("local", resolved.Source);
        Assert.Equal(3, resolved.Policy.Serial);
        Assert.Equal("policy_rolled_back", rolledBack.Error);
        Assert.Equal(TunnelPolicy.Restrictive, rolledBack.Policy);
    }

    [Fact]
    public void TrustRenewalSignedByTheCurrentAnchorVerifies()
    {
        var (key, trust) = NewKey();
        var next = P256KeyMaterial.Generate();
        // Fingerprint of the anchor set being replaced, built from the current key's Base64 and
        // the further arguments. The verified content must carry it back unchanged.
        var replaces = TrustAnchorFingerprint.Of([trust.Base64], true, null, 1);
        var content = new TrustRenewalContent(2, [next.PublicKeyBase64], replaces, "https://policy.example/p.jwt", true);
        // Renewal serial 2, signed by the current key and valid for 30 days.
        var token = TrustRenewal.Sign(content, key, Now, Now.AddDays(30));

        var result = TrustRenewal.Verify(token, [trust], Now);

        // IsRenewalToken works on raw bytes, here the ASCII form of the token.
        Assert.True(TrustRenewal.IsRenewalToken(Encoding.ASCII.GetBytes(token)));
        Assert.True(result.Succeeded, result.Detail);
        Assert.Equal(trust.KeyId, result.KeyId);
        Assert.Equal(2, result.Content.Serial);
        Assert.Equal([next.PublicKeyBase64], result.Content.Keys);
        Assert.Equal(replaces, result.Content.Replaces);
        Assert.Equal("https://policy.example/p.jwt", result.Content.PolicyUrl);
    }

    [Fact]
    public void ExpiredTrustRenewalIsRefused()
    {
        var (key, trust) = NewKey();
        var (_, other) = NewKey();
        // The content details do not matter here; only the validity window is tested.
        var content = new TrustRenewalContent(2, [other.Base64], TrustAnchorFingerprint.Corrupt, null, false);
        var token = TrustRenewal.Sign(content, key, Now, Now.AddDays(30));

        // Checked one day after the 30-day window closes.
        Assert.Equal("trust_renewal_expired", TrustRenewal.Verify(token, [trust], Now.AddDays(31)).Error);
    }

    [Fact]
    public void PolicyIsNotARenewal()
    {
        var (key, trust) = NewKey();
        var token = PolicyJwt.Sign(Policy, key, "acme", 3, Now, null);

        // A policy token signed with a publisher key is not taken as a renewal.
        Assert.False(TrustRenewal.IsRenewalToken(Encoding.ASCII.GetBytes(token)));
    }
}
