using System.Text.Json;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Deployment.Json;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Core.Deployment;

/// <summary>
/// Reads a deployment package end to end: opens the envelope with the device's deployment key,
/// verifies the signed token inside it against the trusted keys, and parses its claims into a
/// <see cref="DeploymentContent"/> whose tunnels have passed the configuration rules.
/// </summary>
public static class DeploymentPackage
{
    /// <summary>The JOSE type of the signed token inside the envelope.</summary>
    public const string Type = "zalvara-deployment+jwt";

    /// <summary>The purpose claim of the token, as <see cref="DeploymentManifest"/> writes it.</summary>
    public const string Purpose = "zalvara/deployment/v1";

    /// <summary>The longest accepted package, as for a package wrapped for an installation key.</summary>
    public const int MaxLength = 1024 * 1024;

    /// <summary>
    /// The configuration's member paths and their names in the token, for the issues: the
    /// validator reports <c>Interface.Addresses[1]</c> where the token has <c>addresses[1]</c>.
    /// </summary>
    private static readonly (string Property, string Member)[] _members =
    [
        ("Name", "displayName"),
        ("DisplayName", "displayName"),
        ("Interface.PrivateKey", "privateKey"),
        ("Interface.Addresses", "addresses"),
        ("Interface.DnsServers", "dns"),
        ("Interface.DnsSearchDomains", "searchDomains"),
        ("Interface.Mtu", "mtu"),
        ("Peers[0].PublicKey", "peerPublicKey"),
        ("Peers[0].Endpoint", "endpoint"),
        ("Peers[0].FallbackPort", "fallbackPort"),
        ("Peers[0].AllowedIps", "allowedIPs"),
        ("Peers[0].PersistentKeepalive", "persistentKeepalive"),
    ];

    private static readonly TunnelConfigurationValidator _validator = new();

    /// <summary>
    /// Reads a package. An unsigned token is accepted only when <paramref name="allowUnsigned"/>
    /// is set and no signature is required; a signed one must verify against
    /// <paramref name="trustedKeys"/>.
    /// </summary>
    public static DeploymentReadResult Read(
        string package,
        IReadOnlyList<DeploymentPrivateKey> privateKeys,
        IReadOnlyList<PolicyTrustKey> trustedKeys,
        bool signatureRequired,
        bool allowUnsigned,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(privateKeys);
        ArgumentNullException.ThrowIfNull(trustedKeys);

        if (string.IsNullOrWhiteSpace(package) || package.Length > MaxLength)
        {
            return DeploymentReadResult.Fail(DeploymentErrors.Invalid, $"The package is empty or larger than {MaxLength} characters.");
        }

        if (privateKeys.Count == 0)
        {
            return DeploymentReadResult.Fail(DeploymentErrors.KeyMissing, "This device holds no deployment key.");
        }

        var error = DeploymentEnvelope.TryOpen(package, privateKeys, out var token, out var detail);
        if (error is not null)
        {
            return DeploymentReadResult.Fail(error, detail ?? "The package cannot be opened.");
        }

        var verified = CompactJws.Verify(token, Type, trustedKeys, allowUnsigned && !signatureRequired, MaxLength);
        if (!verified.Succeeded)
        {
            // A token that is not even well formed is an invalid package; anything else is about
            // its signature.
            return DeploymentReadResult.Fail(
                verified.Error == "policy_invalid" ? DeploymentErrors.Invalid : DeploymentErrors.SignatureInvalid,
                verified.Detail ?? "The token of the package does not verify.");
        }

        return Parse(verified.Payload, now, verified);
    }

    /// <summary>
    /// Parses the claims of a package token, without any signature: the issues name the member of
    /// the token each problem is in (<c>tunnels[0].endpoint</c>), with a resource key as code.
    /// </summary>
    public static DeploymentReadResult ParseClaims(ReadOnlySpan<byte> claims, DateTimeOffset now) =>
        Parse(claims, now, null);

    /// <summary>
    /// Whether the private key is the peer's public key: both are 32 bytes, so a pasted public
    /// key would be taken for the private key.
    /// </summary>
    public static bool IsPeerKeyAsPrivateKey(TunnelKey privateKey, TunnelKey peerPublicKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentNullException.ThrowIfNull(peerPublicKey);
        return privateKey.Equals(peerPublicKey);
    }

    private static DeploymentReadResult Parse(ReadOnlySpan<byte> bytes, DateTimeOffset now, CompactJwsResult? verified)
    {
        DeploymentClaimsDocument claims;
        try
        {
            claims = JsonSerializer.Deserialize(bytes, DeploymentJsonContext.Default.DeploymentClaimsDocument)
                ?? throw new JsonException("The claims are null.");
        }
        catch (JsonException exception)
        {
            // The path of the member at fault, without the root marker: "$.tunnels[0].mtu" gives
            // "tunnels[0].mtu".
            var path = (exception.Path ?? string.Empty).TrimStart('$').TrimStart('.');
            return DeploymentReadResult.Fail(DeploymentErrors.Invalid,
                "The claims hold an unknown, missing or invalid member.",
                [new DeploymentIssue(path, "Deploy_KeyUnknownOrInvalid")]);
        }

        if (!string.Equals(claims.Purpose, Purpose, StringComparison.Ordinal) || claims.Serial < 1)
        {
            return DeploymentReadResult.Fail(DeploymentErrors.Invalid,
                $"The claims must hold purpose {Purpose} and a serial of at least 1.");
        }

        DateTimeOffset issuedAt;
        DateTimeOffset? expiresAt = null;
        try
        {
            issuedAt = DateTimeOffset.FromUnixTimeSeconds(claims.Iat);
            if (claims.Exp is { } exp)
            {
                expiresAt = DateTimeOffset.FromUnixTimeSeconds(exp);
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            return DeploymentReadResult.Fail(DeploymentErrors.Invalid, "A date claim is out of range.");
        }

        // The package's clock is strict: no skew past its expiry.
        if (expiresAt is { } expiry && now >= expiry)
        {
            return DeploymentReadResult.Fail(DeploymentErrors.Expired, "The deployment package has expired.");
        }

        var policy = TunnelPolicyParser.Parse(claims.Policy);
        if (!policy.Succeeded)
        {
            return DeploymentReadResult.Fail(DeploymentErrors.Invalid, policy.Detail ?? "The policy of the package is not valid.");
        }

        var issues = new List<DeploymentIssue>();
        var tunnels = new List<DeploymentTunnel>();
        for (var index = 0; index < claims.Tunnels.Count; index++)
        {
            tunnels.Add(ReadTunnel(claims.Tunnels[index], $"tunnels[{index}].", issues));
        }

        if (issues.Count > 0)
        {
            foreach (var tunnel in tunnels)
            {
                tunnel.Configuration.Dispose();
            }

            return DeploymentReadResult.Fail(DeploymentErrors.Invalid, "The package holds a tunnel that is not valid.", issues);
        }

        var signed = verified?.IsSigned == true;
        return new DeploymentReadResult(new DeploymentContent
        {
            Policy = policy.Policy,
            Tunnels = tunnels,
            Serial = claims.Serial,
            IssuedAt = issuedAt,
            ExpiresAt = expiresAt,
            Issuer = claims.Iss,
            TokenId = claims.Jti,
            IsSigned = signed,
            SignerKeyId = signed ? verified!.KeyId : null,
            PolicyToken = signed ? claims.PolicyToken : null,
        }, null, null, []);
    }

    /// <summary>
    /// One tunnel of the token as a configuration, its problems added to <paramref name="issues"/>
    /// under <paramref name="prefix"/>.
    /// </summary>
    private static DeploymentTunnel ReadTunnel(DeploymentTunnelDocument document, string prefix, List<DeploymentIssue> issues)
    {
        var privateKey = ReadKey(document.PrivateKey, prefix + "privateKey", issues);
        var peerKey = ReadKey(document.PeerPublicKey, prefix + "peerPublicKey", issues);
        var presharedKey = document.PresharedKey is null ? null : ReadKey(document.PresharedKey, prefix + "presharedKey", issues);
        var displayName = TunnelDisplayName.Normalize(document.DisplayName);

        var configuration = new TunnelConfiguration
        {
            Name = TunnelIdGenerator.Generate(displayName, _ => false),
            DisplayName = displayName,
            Interface = new InterfaceSection
            {
                PrivateKey = privateKey,
                Addresses = document.Addresses,
                DnsServers = document.Dns ?? [],
                DnsSearchDomains = document.SearchDomains ?? [],
                Mtu = document.Mtu,
            },
            Peers =
            [
                new PeerSection
                {
                    PublicKey = peerKey,
                    PresharedKey = presharedKey,
                    Endpoint = document.Endpoint,
                    FallbackPort = document.FallbackPort,
                    AllowedIps = document.AllowedIps,
                    PersistentKeepalive = document.PersistentKeepalive,
                },
            ],
        };

        foreach (var failure in _validator.Validate(configuration).Errors)
        {
            // A key already reported as unreadable is not reported again as missing.
            var path = prefix + MemberOf(failure.PropertyName);
            if (!issues.Any(issue => issue.Path == path))
            {
                issues.Add(new DeploymentIssue(path, failure.ErrorCode));
            }
        }

        if (privateKey is not null && peerKey is not null && IsPeerKeyAsPrivateKey(privateKey, peerKey))
        {
            issues.Add(new DeploymentIssue(prefix + "privateKey", "Deploy_PrivateKeyIsPeerKey"));
        }

        // A missing member means locked and not connecting, as DeploymentManifest writes them.
        return new DeploymentTunnel(configuration, document.Locked ?? true, document.Connect ?? false);
    }

    private static TunnelKey? ReadKey(string value, string path, List<DeploymentIssue> issues)
    {
        if (TunnelKey.TryParse(value, out var key))
        {
            return key;
        }

        issues.Add(new DeploymentIssue(path, "Tunnel_KeyInvalid"));
        return null;
    }

    /// <summary>The token's name of a configuration member, any list index kept after it.</summary>
    private static string MemberOf(string propertyName)
    {
        foreach (var (property, member) in _members)
        {
            if (propertyName.StartsWith(property, StringComparison.Ordinal))
            {
                return member + propertyName[property.Length..];
            }
        }

        return propertyName;
    }
}
