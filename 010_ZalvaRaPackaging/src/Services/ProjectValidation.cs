/*
 * Checks a packaging project before anything is generated and returns issues that a form can
 * attach to its fields. CheckTemplate and CheckRouter look at one tunnel at a time. CheckTunnels,
 * TunnelWarnings and CheckDeviceNames compare tunnels or devices across the whole project.
 * CheckTemplate runs its direct checks first. It then feeds a throwaway configuration to the
 * shared core validator. Last, it does a dry run that builds a deployment manifest and parses it
 * back. Every per-tunnel issue goes through Add, which keeps one issue per field and code, so an
 * earlier check's message wins over a later one.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Resources;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Packaging.Batch;
using ZalvaRa.Packaging.Projects;
using ZalvaRa.Packaging.Resources;

namespace ZalvaRa.Packaging.Services;

/// <summary>
/// Validation produced by the studio from the shared core constraints.
/// </summary>
public static class ProjectValidation
{
    /// <summary>
    /// One validator instance is shared by every call; it is only ever asked to validate
    /// configurations built in CheckModelConfiguration.
    /// </summary>
    private static readonly TunnelConfigurationValidator _validator = new();

    // Syntactically valid address used only to run the validators; the eventual
    // device address will be assigned by the pool.
    private const string PlaceholderAddress = "10.0.0.2/32";

    /// <summary>
    /// This serves as the length cap in IsPrintableAscii (interface name and LAN list) and as the
    /// message argument for an invalid display name.
    /// </summary>
    private const int MaxRouterNameLength = 64;

    /// <summary>
    /// Going over this count is reported, but CheckTunnels keeps going and still compares every
    /// tunnel pair.
    /// </summary>
    private const int MaxTunnels = 16;

    /// <summary>
    /// Maps core-validator property paths to form field names by prefix, so
    /// "Peers[0].AllowedIps[2]" lands on allowedIPs. Validator failures on any path not listed here
    /// are dropped. That covers the key, name and address this class fills in itself, and the peer
    /// key and display name, which are checked directly.
    /// </summary>
    private static readonly (string Path, string Field)[] _validatorFields =
    [
        ("Peers[0].Endpoint", "endpoint"),
        ("Peers[0].FallbackPort", "fallbackPort"),
        ("Peers[0].AllowedIps", "allowedIPs"),
        ("Peers[0].PersistentKeepalive", "keepalive"),
        ("Interface.DnsServers", "dns"),
        ("Interface.DnsSearchDomains", "searchDomains"),
        ("Interface.Mtu", "mtu"),
    ];

    /// <summary>
    /// Maps dry-run issue paths to form fields. A private-key problem in the payload goes to
    /// devices.privateKey because the dry run uses a device's saved key when one exists. DryRun
    /// files any path not listed under "general".
    /// </summary>
    private static readonly (string Path, string Field)[] _payloadFields =
    [
        ("tunnels[0].displayName", "displayName"),
        ("tunnels[0].endpoint", "endpoint"),
        ("tunnels[0].fallbackPort", "fallbackPort"),
        ("tunnels[0].peerPublicKey", "peerPublicKey"),
        ("tunnels[0].privateKey", "devices.privateKey"),
        ("tunnels[0].allowedIPs", "allowedIPs"),
        ("tunnels[0].dns", "dns"),
        ("tunnels[0].searchDomains", "searchDomains"),
        ("tunnels[0].mtu", "mtu"),
        ("tunnels[0].persistentKeepalive", "keepalive"),
        ("policy", "policy"),
    ];

    /// <summary>
    /// `now` is passed to the dry run, both to complete the manifest and to parse its claims. Field
    /// checks run before DryRun, and Add drops repeated field and code pairs. As a result, a
    /// problem found both directly and in the payload is reported once, with the direct message.
    /// </summary>
    public static IReadOnlyList<ProjectIssue> CheckTemplate(
        PackagerProject project, ProjectTunnel tunnel, DateTimeOffset now, CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(tunnel);
        var issues = new List<ProjectIssue>();
        var template = tunnel.Template;
        // The normalized name is tested here and handed on to the validator. The dry run sends the
        // raw template name.
        var displayName = TunnelDisplayName.Normalize(template.DisplayName);
        if (!TunnelDisplayName.IsValid(displayName))
        {
            // The limit is passed so the localized message can show it.
            AddCore(issues, "displayName", "Tunnel_DisplayNameInvalid", culture, MaxRouterNameLength);
        }

        // A missing key and a malformed key give different messages below. A parsed key is
        // disposed when the method returns, after CheckModelConfiguration has cloned it and
        // CheckRouterKey has compared against it.
        using var peerKey = TunnelKey.TryParse(template.PeerPublicKey, out var peer) ? peer : null;
        if (peerKey is null)
        {
            AddCore(issues, "peerPublicKey",
                string.IsNullOrWhiteSpace(template.PeerPublicKey) ? "Tunnel_PeerPublicKeyRequired" : "Tunnel_KeyInvalid",
                culture);
        }

        // Only blankness is reported here. The syntax of a non-blank endpoint is left to the
        // validator and the dry run.
        if (string.IsNullOrWhiteSpace(template.Endpoint))
        {
            AddCore(issues, "endpoint", "Tunnel_EndpointInvalid", culture);
        }

        CheckModelConfiguration(template, displayName, peerKey, issues);

        CheckRouterKey(template, peerKey, issues, culture);

        // A device private key equal to the shared public key, checked only for keys
        // already saved on the device.
        foreach (var device in project.Devices)
        {
            // This only runs when the peer key parsed and the device already has a saved private
            // key for this tunnel. All such devices are tested, but Add keeps one issue per field
            // and code, so only the first matching device in list order is named.
            if (peerKey is not null
                && device.KeysFor(tunnel.Id) is { PrivateKey: { } privateKey }
                && DeploymentPackage.IsPeerKeyAsPrivateKey(privateKey, template.PeerPublicKey)
            )
            {
                // The core warning text is formatted first, then wrapped with the device name.
                var warning = LocalizedMessages.Format("Deploy_PrivateKeyIsPeerKey", culture);
                Add(issues, "devices.privateKey", "Deploy_PrivateKeyIsPeerKey",
                    PackagerText.Format("Issue_DeviceFormat", culture, device.Name, warning));
            }
        }

        // Runs last so that its repeated findings are dropped by the dedup in Add and in DryRun.
        DryRun(project, tunnel, now, issues, culture);
        return issues;
    }

    /// <summary>Blocking validation of a tunnel's router settings. It shares nothing
    /// with the other tunnels, so it is checked tunnel by tunnel.</summary>
    public static IReadOnlyList<ProjectIssue> CheckRouter(ProjectTunnel tunnel, CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(tunnel);
        var issues = new List<ProjectIssue>();
        var router = tunnel.Router;
        // Rejects blank names, names longer than 64 characters and names with any character
        // outside space to tilde.
        if (!IsPrintableAscii(router.InterfaceName))
        {
            AddPackaging(issues, "router.interfaceName", "Script_InvalidInterfaceName", culture);
        }

        if (!NetworkSyntax.IsPort(router.ListenPort))
        {
            AddPackaging(issues, "router.listenPort", "Script_InvalidListenPort", culture);
        }

        // Only the success flag is kept. An unparsable CIDR is reported by the pool below, and
        // here it only turns off the containment test.
        var network = Ipv4.TryParseNetwork(tunnel.Pool.Cidr?.Trim(), out var parsedNetwork, out _);
        if (!Ipv4.TryParseAddress(router.RouterAddress?.Trim(), out var resolvedRouter))
        {
            AddPackaging(issues, "router.routerAddress", "Pool_InvalidRouterAddress", culture);
        }
        else if (network && !parsedNetwork.Contains(resolvedRouter))
        {
            AddPackaging(issues, "router.routerAddress", "Pool_RouterOutsideNetwork", culture,
                resolvedRouter.ToString(), parsedNetwork.ToString());
        }

        // The LAN list is only checked when the interface is created.
        if (router.CreateInterface && !IsPrintableAscii(router.LanList))
        {
            AddPackaging(issues, "router.lanList", "Script_InvalidInterfaceList", culture);
        }

        // For example, with listen port 51820 and fallback port 51820, this is reported, but only
        // when the interface is being created.
        if (router.CreateInterface && tunnel.Template.FallbackPort is { } fallbackPort
            && fallbackPort == router.ListenPort)
        {
            AddPackaging(issues, "fallbackPort", "Script_InvalidFallbackPort", culture);
        }

        // Router address problems are reported above, so the pool's own reports of them
        // are skipped.
        var pool = AddressPool.Create(new AddressPoolOptions
        {
            Cidr = tunnel.Pool.Cidr ?? string.Empty,
            RouterAddress = resolvedRouter?.ToString() ?? string.Empty,
            RangeStart = tunnel.Pool.Start,
            RangeEnd = tunnel.Pool.End,
            Exclusions = tunnel.Pool.Excluded,
        });
        // Filters out router-address codes because they were already reported under
        // router.routerAddress with their own wording.
        foreach (var issue in pool.Issues.Where(issue =>
            issue.Code is not "Pool_InvalidRouterAddress" and not "Pool_RouterOutsideNetwork"))
        {
            // Without a router address, the pool's reserved-address report is ignored.
            if (resolvedRouter is not null || issue.Code != "Pool_RouterReserved")
            {
                // Every remaining pool issue is filed under the single field "pool", so two pool
                // issues with the same code collapse into one.
                Add(issues, "pool", issue.Code, PackagingMessages.Format(issue, culture));
            }
        }

        return issues;
    }

    /// <summary>Comparison of the declared tunnels: duplicated names, overlapping routing
    /// pools, the same router key, interfaces, ports and routes. It shares nothing with a
    /// single tunnel, so it is checked overall.</summary>
    public static IReadOnlyList<PackagingIssue> CheckTunnels(PackagerProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var issues = new List<PackagingIssue>();
        // The count check covers all tunnels, enabled or not.
        if (project.Tunnels.Count > MaxTunnels)
        {
            issues.Add(PackagingIssue.Create("Tunnels_TooMany", [MaxTunnels.ToString(CultureInfo.InvariantCulture)]));
        }

        var enabled = project.Tunnels.Where(tunnel => tunnel.Enabled).ToList();
        // With nothing enabled, the method returns right away and none of the pair checks below
        // run.
        if (enabled.Count == 0)
        {
            issues.Add(PackagingIssue.Create("Tunnels_NoneEnabled", []));
            return issues;
        }

        // Visits each unordered pair once (j > i). For example, 4 tunnels give 6 pairs. Name, pool
        // and key checks include disabled tunnels; interface and port checks do not.
        for (var i = 0; i < project.Tunnels.Count; i++)
        {
            for (var j = i + 1; j < project.Tunnels.Count; j++)
            {
                var first = project.Tunnels[i];
                var second = project.Tunnels[j];
                // Only a valid name on the first tunnel counts, so two blank or invalid names are
                // never reported as duplicates.
                if (TunnelDisplayName.IsValid(TunnelDisplayName.Normalize(first.Template.DisplayName))
                    && TunnelDisplayName.AreSame(first.Template.DisplayName, second.Template.DisplayName))
                {
                    issues.Add(PackagingIssue.Create("Tunnels_DuplicateName",
                        [NameOf(project, first), NameOf(project, second)]));
                }

                if (Ipv4.TryParseNetwork(first.Pool.Cidr?.Trim(), out var firstNetwork, out _)
                    && Ipv4.TryParseNetwork(second.Pool.Cidr?.Trim(), out var secondNetwork, out _)
                    && Overlap(firstNetwork.BaseAddress, firstNetwork.PrefixLength,
                        secondNetwork.BaseAddress, secondNetwork.PrefixLength))
                {
                    issues.Add(PackagingIssue.Create("Tunnels_PoolOverlap",
                        [NameOf(project, first), firstNetwork.ToString(),
                         NameOf(project, second), secondNetwork.ToString()]));
                }

                // Returns false if either key fails to parse, so two blank or malformed keys never
                // match.
                if (SameKey(first.Template.PeerPublicKey, second.Template.PeerPublicKey))
                {
                    issues.Add(PackagingIssue.Create("Tunnels_SameRouterKey",
                        [NameOf(project, first), NameOf(project, second)]));
                }

                // Same interface or port on the same endpoint host. Only comparable when
                // both enabled tunnels declare a valid endpoint.
                if (first.Enabled && second.Enabled
                    && EndpointHost(first.Template.Endpoint) is { } firstHost
                    && string.Equals(firstHost, EndpointHost(second.Template.Endpoint),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Names are compared trimmed and without regard to case, so "WG0" and "wg0 "
                    // clash on the same host.
                    if (string.Equals(first.Router.InterfaceName.Trim(), second.Router.InterfaceName.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        issues.Add(PackagingIssue.Create("Tunnels_SameInterface",
                            [NameOf(project, first), NameOf(project, second),
                             first.Router.InterfaceName.Trim(), firstHost]));
                    }

                    if (first.Router.ListenPort == second.Router.ListenPort)
                    {
                        issues.Add(PackagingIssue.Create("Tunnels_SamePort",
                            [NameOf(project, first), NameOf(project, second),
                             first.Router.ListenPort.ToString(CultureInfo.InvariantCulture), firstHost]));
                    }
                }
            }
        }

        // Several enabled tunnels set to connect on start.
        var primaries = enabled.Where(tunnel => tunnel.Template.Connect).ToList();
        // Only enabled tunnels count here. Each name appears in a single comma-joined argument.
        if (primaries.Count > 1)
        {
            issues.Add(PackagingIssue.Create("Tunnels_SeveralConnect",
            [
                string.Join(", ", primaries.Select(tunnel => NameOf(project, tunnel))),
            ]));
        }

        // With multiple sites, overlapping routes between enabled tunnels are reported.
        if (project.Policy.MultiSite)
        {
            // Yields at most one overlapping route pair for each pair of enabled tunnels.
            foreach (var overlap in OverlappingRoutes(enabled))
            {
                issues.Add(PackagingIssue.Create("Tunnels_RoutesOverlap",
                    [NameOf(project, overlap.Item1), overlap.Item2, NameOf(project, overlap.Item3), overlap.Item4]));
            }
        }

        return issues;
    }

    /// <summary>Non-blocking warnings about the tunnels of the batch.</summary>
    public static IReadOnlyList<PackagingIssue> TunnelWarnings(PackagerProject project)
    {
        ArgumentNullException.ThrowIfNull(project);

        // With multiple sites, more than one enabled tunnel declaring its own DNS servers
        // is reported.
        var databases = project.Tunnels.Where(tunnel =>
            tunnel.Enabled && tunnel.Template.Dns.Count > 0).ToList();
        // Only raised under the multi-site policy with at least two enabled tunnels that have DNS
        // servers. The result holds zero or one warning.
        var warnings = project.Policy.MultiSite && databases.Count > 1
            ? PackagingIssue.Create("Tunnels_DnsWarning", [string.Join(", ", databases.Select(tunnel => NameOf(project, tunnel)))])
            : null;
        return warnings is not null ? [warnings] : [];
    }

    /// <summary>
    /// Checks that the device names support the generated output once saved.
    /// </summary>
    public static IReadOnlyList<PackagingIssue> CheckDeviceNames(PackagerProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var issues = new List<PackagingIssue>();

        // A name that produces an empty comment token cannot be used in the generated output.
        foreach (var device in project.Devices.Where(device => PackageNames.CommentToken(device.Name).Length == 0))
        {
            issues.Add(PackagingIssue.Create("Devices_NameUnusable", [device.Name]));
        }

        var names = new List<string>();
        names.AddRange(project.Devices.Select(device => device.Name));

        // Device names that conflict with each other.
        foreach (var conflict in PackageNames.FindConflicts(names))
        {
            issues.Add(PackagingIssue.Create("Devices_NameConflict", [conflict.Item1, conflict.Item2]));
        }

        return issues;
    }

    /// <summary>Name by which a tunnel is referred within the issues: its display
    /// name, or its 1-based position when unnamed.</summary>
    public static string NameOf(PackagerProject project, ProjectTunnel tunnel)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(tunnel);
        // For example, a third tunnel with no display name is referred to as "#3".
        var name = TunnelDisplayName.Normalize(tunnel.Template.DisplayName ?? string.Empty);
        return name.Length > 0
            ? name
            : "#" + (project.Tunnels.IndexOf(tunnel) + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Host of a declared endpoint for comparisons: without port, brackets or case. Null
    /// when the value is not a syntactically valid endpoint.</summary>
    internal static string? EndpointHost(string? endpoint)
    {
        // The port is discarded and the host is lowercased, so two endpoints that differ only in
        // port or letter case give the same host. Brackets are trimmed if the parsed host keeps
        // them.
        return NetworkSyntax.TryParseEndpoint(endpoint?.Trim(), out var host, out _)
            ? host.Trim('[', ']').ToLowerInvariant()
            : null;
    }

    /// <summary>
    /// Reuse of the core message mapping with the issues of the deployment package.
    /// </summary>
    public static string Format(DeploymentIssue issue, CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // This one code takes the issue path as its argument. Every other code gets the fixed
        // arguments from ArgumentsOf.
        object?[] arguments = issue.Code == "Deploy_KeyUnknownOrInvalid"
            ? [issue.Path]
            : ArgumentsOf(issue.Code);
        return LocalizedMessages.Format(issue.Code, culture, arguments);
    }

    /// <summary>
    /// Both parsed keys are disposed by the nested using blocks on every return path.
    /// </summary>
    private static bool SameKey(string? first, string? second)
    {
        if (!TunnelKey.TryParse(first, out var firstKey))
        {
            return false;
        }

        using (firstKey)
        {
            if (!TunnelKey.TryParse(second, out var secondKey))
            {
                return false;
            }

            using (secondKey)
            {
                return firstKey.Equals(secondKey);
            }
        }
    }

    private static IEnumerable<(ProjectTunnel, string, ProjectTunnel, string)> OverlappingRoutes(List<ProjectTunnel> tunnels)
    {
        for (var i = 0; i < tunnels.Count; i++)
        {
            for (var j = i + 1; j < tunnels.Count; j++)
            {
                // Routes of the earlier tunnel that fail to parse are skipped. A route of the
                // later tunnel that fails to parse simply never matches.
                foreach (var routeA in tunnels[i].Template.AllowedIps)
                {
                    if (!NetworkSyntax.TryParseAddressWithPrefix(routeA, out var addressA, out var prefixA))
                    {
                        continue;
                    }

                    var routeB = tunnels[j].Template.AllowedIps.FirstOrDefault(route =>
                        NetworkSyntax.TryParseAddressWithPrefix(route, out var addressB, out var prefixB)
                        && Overlap(addressA, prefixA, addressB, prefixB));
                    if (routeB is not null)
                    {
                        // Returns the trimmed route text, then breaks out of the route loop so
                        // this tunnel pair yields only its first overlap.
                        yield return (tunnels[i], routeA.Trim(), tunnels[j], routeB.Trim());
                        break;
                    }
                }
            }
        }
    }

    private static bool Overlap(IPAddress first, int firstPrefix, IPAddress second, int secondPrefix)
    {
        // Addresses of different families never overlap, and neither do families other than IPv4
        // and IPv6.
        if (first.AddressFamily != second.AddressFamily || first.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
        {
            return false;
        }

        var left = first.GetAddressBytes();
        var right = second.GetAddressBytes();
        // Two networks overlap exactly when they agree on the bits of the shorter prefix. A /0 on
        // either side therefore overlaps everything of the same family.
        var bits = Math.Min(firstPrefix, secondPrefix);
        // Whole bytes are compared first. For example, /20 against /24 gives 20 bits: 2 whole
        // bytes, then 4 leftover bits.
        var bytes = bits / 8;
        for (var index = 0; index < bytes; index++)
        {
            if (left[index] != right[index])
            {
                return false;
            }
        }

        var remainder = bits % 8;
        if (remainder == 0)
        {
            return true;
        }

        // Subtraction binds tighter than the shift, so this is 0xFF shifted left by (8 -
        // remainder). The cast to byte keeps the top bits: a remainder of 4 gives 0xF0, and a
        // remainder of 3 gives 0xE0.
        var mask = (byte)(0xFF << 8 - remainder);
        return (left[bytes] & mask) == (right[bytes] & mask);
    }

    private static void CheckModelConfiguration(
        ProjectTemplate template, string? displayName, TunnelKey? peerKey, List<ProjectIssue> issues)
    {
        // A fresh key pair gives the validator a well-formed interface key. The pair is disposed
        // when the method ends.
        using var pair = Curve25519KeyGenerator.Generate();
        using var configuration = new TunnelConfiguration
        {
            Name = "pending",
            DisplayName = displayName,
            Interface = new InterfaceSection
            {
                PrivateKey = pair.PrivateKey.Clone(),
                Addresses = [PlaceholderAddress],
                DnsServers = template.Dns,
                DnsSearchDomains = template.SearchDomains,
                Mtu = template.Mtu,
            },
            Peers =
            [
                new PeerSection
                {
                    // A missing peer key leaves the public key null. Failures on it are not in the
                    // field table, so they are not reported twice.
                    PublicKey = peerKey?.Clone(),
                    Endpoint = string.IsNullOrWhiteSpace(template.Endpoint) ? null : template.Endpoint.Trim(),
                    FallbackPort = template.FallbackPort,
                    AllowedIps = template.AllowedIps,
                    PersistentKeepalive = template.Keepalive,
                },
            ],
        };
        foreach (var failure in _validator.Validate(configuration).Errors)
        {
            // The first table prefix that matches decides the field. Failures with no match are
            // dropped.
            var field = FieldOf(failure.PropertyName, _validatorFields);
            if (field is not null)
            {
                Add(issues, field, failure.ErrorCode, failure.ErrorMessage);
            }
        }
    }

    private static void CheckRouterKey(
        ProjectTemplate template, TunnelKey? peerKey, List<ProjectIssue> issues, CultureInfo? culture)
    {
        var routerPrivateKey = template.RouterPrivateKey;
        // A router key that was never set is not checked at all.
        if (routerPrivateKey is null)
        {
            return;
        }

        if (!TunnelKey.TryParse(routerPrivateKey, out var key))
        {
            AddCore(issues, "routerPrivateKey", "Tunnel_KeyInvalid", culture);
            return;
        }

        using (key)
        {
            // Nothing to compare without the shared public key; it is already reported.
            if (peerKey is null)
            {
                return;
            }

            // The private key and the peer's public key are both 32 bytes long: a
            // pasted public key would be used as if it were the private key.
            if (DeploymentPackage.IsPeerKeyAsPrivateKey(key, peerKey))
            {
                Add(issues, "routerPrivateKey", "Template_RouterKeyIsPublicKey",
                    PackagerText.Format("Template_RouterKeyIsPublicKey", culture));
                return;
            }

            // The derived public key must equal the template's peer public key. Any other valid
            // private key is reported as a mismatch.
            using var publicKey = Curve25519KeyGenerator.DerivePublicKey(key);
            if (!publicKey.Equals(peerKey))
            {
                Add(issues, "routerPrivateKey", "Template_RouterKeyMismatch",
                    PackagerText.Format("Template_RouterKeyMismatch", culture));
            }
        }
    }

    private static void DryRun(
        PackagerProject project, ProjectTunnel tunnel, DateTimeOffset now,
        List<ProjectIssue> issues, CultureInfo? culture)
    {
        var template = tunnel.Template;

        // Keys and address of the first device that has them; generated keys and the
        // placeholder address otherwise.
        var first = project.Devices
            .Select(candidate => candidate.KeysFor(tunnel.Id))
            .FirstOrDefault(keys =>
                keys is not null && keys.HasKeys && Ipv4.TryParseAddress(keys.Address, out _));

        // Both fallback keys are generated on every call, even when a device supplies its own.
        // They are disposed at the end.
        using var generatedKeys = Curve25519KeyGenerator.Generate();
        using var presharedKey = PresharedKeyGenerator.Generate();
        var spec = new DeploymentTunnelSpec
        {
            DisplayName = template.DisplayName,
            PrivateKey = first?.PrivateKey ?? generatedKeys.PrivateKey.ToBase64String(),
            Addresses = [first is null ? PlaceholderAddress : $"{first.Address}/32"],
            PeerPublicKey = template.PeerPublicKey,
            PresharedKey = first?.PresharedKey ?? presharedKey.ToBase64String(),
            Endpoint = template.Endpoint,
            FallbackPort = template.FallbackPort,
            AllowedIps = template.AllowedIps,
            Dns = template.Dns,
            SearchDomains = template.SearchDomains,
            Mtu = template.Mtu,
            PersistentKeepalive = template.Keepalive,
            Locked = template.Locked,
            Connect = template.Connect,
        };
        // Builds the manifest from the project policy and this one spec, issued as "dry-run".
        // Parsing it back below reports what a real package would report.
        var complete = DeploymentManifest.Complete(
            DeploymentManifest.FromSpecs(project.Policy, [spec]), 1, now,
            issuedById: "dry-run");
        // The buffer holds private and preshared keys, so the finally block zeroes it whether or
        // not parsing throws.
        var bytes = Encoding.UTF8.GetBytes(complete);
        try
        {
            var result = DeploymentPackage.ParseClaims(bytes, now);
            // Only the issues are used, so any parsed content is disposed right away.
            result.Content?.Dispose();
            foreach (var issue in result.Issues)
            {
                // Payload paths with no entry in the table are filed under "general".
                var field = FieldOf(issue.Path, _payloadFields) ?? "general";
                if (!issues.Any(existing => existing.Field == field && existing.Code == issue.Code))
                {
                    Add(issues, field, issue.Code, Format(issue, culture));
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static string? FieldOf(string path, (string Path, string Field)[] fields)
    {
        // Prefixes are tried in table order with an ordinal, case-sensitive match, and the first
        // hit wins.
        foreach (var (routerPath, field) in fields)
        {
            if (path.StartsWith(routerPath, StringComparison.Ordinal))
            {
                return field;
            }
        }

        return null;
    }

    private static object?[] ArgumentsOf(string code)
    {
        // Supplies fixed message arguments for known codes. Any other code gets an empty argument
        // list.
        return code switch
        {
            "Tunnel_NameInvalid" => [32],
            "Tunnel_DisplayNameInvalid" => [MaxRouterNameLength],
            "Tunnel_MtuOutOfRange" => [1280, 1420],
            "Tunnel_ListenPortOutOfRange" => [65535],
            "Tunnel_FallbackPortOutOfRange" => [65535],
            "Tunnel_KeepaliveOutOfRange" => [65535],
            "Tunnel_TooManyEntries" => [32],
            _ => [],
        };
    }

    private static bool IsPrintableAscii(string? value)
    {
        // For example, "ether1" passes, while a whitespace-only value, a tab or a 65-character
        // name fails.
        return !string.IsNullOrWhiteSpace(value)
               && value.Length <= MaxRouterNameLength
               && value.All(character => character is >= ' ' and <= '~');
    }

    private static void AddCore(List<ProjectIssue> issues, string field, string code, CultureInfo? culture,
        params object?[] arguments)
    {
        // Core codes are formatted from the shared core message table.
        Add(issues, field, code, LocalizedMessages.Format(code, culture, arguments));
    }

    private static void AddPackaging(List<ProjectIssue> issues, string field, string code, CultureInfo? culture,
        params object?[] arguments)
    {
        // Router and pool codes are formatted from the packaging message table instead.
        Add(issues, field, code, PackagingMessages.Format(code, culture, arguments));
    }

    private static void Add(List<ProjectIssue> issues, string field, string code, string message)
    {
        // Keeps the first issue for each field and code. A later duplicate is dropped even if its
        // message differs.
        if (!issues.Any(existing => existing.Field == field && existing.Code == code))
        {
            issues.Add(new ProjectIssue(field, code, message));
        }
    }
}
