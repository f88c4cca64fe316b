/*
 * Checks how plain JSON policy documents resolve through PolicyResolver. A valid document is read
 * as the local policy with defaults filled in and survives a serialise-and-parse round trip. An
 * invalid document, or a plain one where a signature is required, yields the restrictive policy
 * together with an error.
 */
using System.Text;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Core.Tests;

public sealed class PolicyDocumentTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Resolves the bytes as the local document with no trust keys unless a test supplies settings.
    /// The fourth argument, the minimum serial exercised in PolicyTests, is null here.
    /// </summary>
    private static ResolvedPolicy Resolve(string json, PolicyTrustSettings? trust = null)
        => PolicyResolver.Resolve(trust ?? PolicyTrustSettings.None, Encoding.UTF8.GetBytes(json), null, null, Now);

    [Fact]
    public void PlainPolicyResolvesWithItsDefaultsAndWritesBack()
    {
        var resolved = Resolve("""
            {"version":1,"tunnels":{"add":"administrators","delete":"nobody"},"lockedTunnels":["Office"],
             "updates":{"channel":"beta"},"installation":{"caChain":"offer","autostart":{"value":true,"forced":true}},"multisite":true}
            """);

        Assert.Equal("local", resolved.Source);
        var policy = resolved.Policy;
        // Operations the document does not name fall back to defaults: connect is open to everyone
        // and refresh is every 60 minutes.
        Assert.Equal(PolicyAudiences.Administrators, policy.AudienceOf("add"));
        Assert.Equal(PolicyAudiences.Everyone, policy.AudienceOf("connect"));
        Assert.Equal(60, policy.RefreshMinutes);
        Assert.Equal("beta", policy.Updates.Channel);
        Assert.Equal(new InstallOption(true, true), policy.Installation.Autostart);
        Assert.True(policy.MultiSite);
        // Lock matching uses the second argument, ignoring case: OFFICE matches the locked Office,
        // while Home does not.
        Assert.True(policy.IsLocked("office-1", "OFFICE"));
        Assert.False(policy.IsLocked("home", "Home"));

        // The round trip through Serialize and Parse must keep the rules and the installation
        // options.
        var again = TunnelPolicyParser.Parse(TunnelPolicyParser.Serialize(policy));
        Assert.True(again.Succeeded, again.Detail);
        Assert.Equal(policy.Rules, again.Policy.Rules);
        Assert.Equal(policy.Installation, again.Policy.Installation);
    }

    /// <summary>
    /// Each sample breaks one rule: an unknown member, an audience in the wrong case, an unknown
    /// channel, an unknown CA chain value, a null where a number is expected, and an unsupported
    /// version.
    /// </summary>
    [Theory]
    [InlineData("""{"version":1,"colour":"red"}""")]
    [InlineData("""{"version":1,"tunnels":{"add":"Everyone"}}""")]
    [InlineData("""{"version":1,"updates":{"channel":"nightly"}}""")]
    [InlineData("""{"version":1,"installation":{"caChain":"always"}}""")]
    [InlineData("""{"version":1,"refreshMinutes":null}""")]
    [InlineData("""{"version":2}""")]
    public void InvalidPolicyRestrictsTheClient(string json)
    {
        var resolved = Resolve(json);

        // On any of these errors the source is "restrictive" and every operation's audience is
        // Nobody.
        Assert.Equal("restrictive", resolved.Source);
        Assert.Equal(PolicyErrors.Invalid, resolved.Error);
        Assert.All(TunnelOperations.All, operation => Assert.Equal(PolicyAudiences.Nobody, resolved.Policy.AudienceOf(operation)));
    }

    [Fact]
    public void PlainPolicyIsRefusedWhereASignatureIsRequired()
    {
        // The same plain document that resolves otherwise is refused once RequireSignature is set.
        var resolved = Resolve("""{"version":1}""", PolicyTrustSettings.None with { RequireSignature = true });

        Assert.Equal(PolicyErrors.SignatureInvalid, resolved.Error);
        Assert.Equal(TunnelPolicy.Restrictive, resolved.Policy);
    }
}
