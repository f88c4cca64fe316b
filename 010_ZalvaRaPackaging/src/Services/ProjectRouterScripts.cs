using System.Globalization;
using ZalvaRa.Packaging.Batch;
using ZalvaRa.Packaging.Projects;
using ZalvaRa.Packaging.RouterOs;

namespace ZalvaRa.Packaging.Services;

/// <summary>
/// RouterOS scripts for a project: the one for a tunnel (used by the wizard and the per-tunnel export) and the ones the
/// batch export writes for every tunnel. The script gets the devices answering on the tunnel and the ones that were
/// removed from it but still have keys there.
/// </summary>
public static class ProjectRouterScripts
{
    /// <summary>
    /// The script for <paramref name="tunnel"/>. Every device the project sends over the tunnel becomes a peer, provided
    /// it has keys and an address there, naming the tunnel when the project has more than one ("Alice (angers)").
    /// Devices that are not sent over the tunnel but still have a public key on it are listed as removed.
    /// Include the interface when <paramref name="includeInterface"/>.
    /// </summary>
    public static PackagingResult<RouterOsScript> Build(
        PackagerProject project, ProjectTunnel tunnel, IReadOnlyList<ProjectDevice> devices,
        long serial, DateTimeOffset generatedAt, string productName, CultureInfo culture, bool includeInterface)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(tunnel);
        ArgumentNullException.ThrowIfNull(devices);

        // A pool CIDR that cannot be parsed fails at once, before any device is checked, so only
        // this one issue is reported.
        if (!Ipv4.TryParseNetwork(tunnel.Pool.Cidr?.Trim(), out var network, out _))
            return PackagingResult.Failure<RouterOsScript>([PackagingIssue.Create("Pool_InvalidCidr")]);

        // With several tunnels, both the issues and the peer names carry the tunnel name so they
        // can be told apart.
        var named = project.Tunnels.Count > 1;
        var issues = new List<PackagingIssue>();
        var peers = new List<RouterOsPeer>();

        foreach (var device in devices.Where(device => project.Receives(device, tunnel)))
        {
            var keys = device.KeysFor(tunnel.Id);
            // Missing keys or an unparseable address make the device an issue rather than a peer.
            // The loop still checks the remaining devices, so every problem is reported together.
            if (keys is null || !keys.HasKeys || !Ipv4.TryParseAddress(keys.Address, out var address))
            {
                issues.Add(named
                    ? PackagingIssue.Create("Export_DeviceNotReadyOnTunnel", device.Name, ProjectValidation.NameOf(project, tunnel))
                    : PackagingIssue.Create("Export_DeviceNotReady", device.Name));
                continue;
            }

            peers.Add(new RouterOsPeer(device.Name, keys.PublicKey, keys.PresharedKey, address));
        }

        // Devices with a public key on this tunnel that are no longer sent over it.
        var leftovers = devices
            .Where(device => !project.Receives(device, tunnel) && device.KeysFor(tunnel.Id)?.PublicKey is not null)
            .Select(device => device.Name)
            .ToList();

        // The interface is only set up when asked for, on an enabled tunnel whose router should create it.
        RouterOsInterfaceSetup? setup = null;
        if (includeInterface && tunnel.Enabled && tunnel.Router.CreateInterface)
        {
            if (!Ipv4.TryParseAddress(tunnel.Router.RouterAddress?.Trim(), out var routerAddress))
                issues.Add(PackagingIssue.Create("Pool_InvalidRouterAddress"));
            else
                setup = new RouterOsInterfaceSetup
                {
                    RouterAddress = routerAddress,
                    PrivateKey = tunnel.Template.RouterPrivateKey,
                    FallbackPort = tunnel.Template.FallbackPort,
                    InterfaceList = tunnel.Router.LanList,
                };
        }

        // Any issue fails the whole tunnel. A script is never built with only some of its peers.
        if (issues.Count > 0)
            return PackagingResult.Failure<RouterOsScript>(issues);

        // RemoveExistingPeers is always true, so the script replaces the tunnel's peers instead of
        // adding to them.
        return RouterOsScriptBuilder.Build(new()
        {
            ProductName = productName,
            ProjectName = project.Name,
            ProjectTag = ProjectTag.FromGuid(project.Id),
            Serial = serial,

            GeneratedAt = generatedAt,
            InterfaceName = tunnel.Router.InterfaceName,
            ListenPort = tunnel.Router.ListenPort,
            Network = network,
            Peers = peers,
            RemovedDevices = leftovers,
            RemoveExistingPeers = true,
            InterfaceSetup = setup,
            TunnelName = named ? ProjectValidation.NameOf(project, tunnel) : null,
            PeerNameSuffix = named ? $" ({tunnel.Router.InterfaceName.Trim()})" : null,
            Culture = culture,
        });
    }

    /// <summary>
    /// One script per tunnel on this project, in its order. A tunnel with no peer (nobody on it, nobody who was removed
    /// from it) isn't exported. Errors on a tunnel that has devices on it fail the project, because a project with a
    /// wrong script on it is worse than one with no script at all.
    /// </summary>
    public static PackagingResult<IReadOnlyList<TunnelScript>> BuildAll(
        PackagerProject project, IReadOnlyList<ProjectDevice> devices,
        long serial, DateTimeOffset generatedAt, string productName, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(devices);

        var issues = new List<PackagingIssue>();
        var scripts = new List<TunnelScript>();

        foreach (var tunnel in project.Tunnels)
        {
            // This flag is true when at least one device is sent over the tunnel. It decides both
            // whether the interface is set up and whether this tunnel's errors count.
            var interfaceSetup = devices.Any(device => project.Receives(device, tunnel));
            var peerCandidates = devices.Where(device => project.Receives(device, tunnel)).ToList();
            // Leftovers come from project.Devices, not from the devices passed in. Build then
            // finds them again by filtering this same list.
            peerCandidates.AddRange(project.Devices.Where(device =>
                !project.Receives(device, tunnel) && device.KeysFor(tunnel.Id)?.PublicKey is not null));

            // A tunnel with no receivers and no leftover keys produces no script.
            if (peerCandidates.Count == 0)
                continue;

            var result = Build(project, tunnel, peerCandidates, serial, generatedAt, productName, culture, interfaceSetup);
            // A tunnel that only has removed devices gets no interface setup, and if its script
            // fails, that tunnel is dropped without reporting its issues. Only tunnels that some
            // device is sent over can fail the project.
            if (result.Value is { } script)
                scripts.Add(new TunnelScript(tunnel, script));
            else if (interfaceSetup)
                issues.AddRange(result.Issues);
        }

        // A single failing tunnel discards the scripts already built for every other tunnel.
        return issues.Count > 0
            ? PackagingResult.Failure<IReadOnlyList<TunnelScript>>(issues)
            : PackagingResult.Success<IReadOnlyList<TunnelScript>>(scripts);
    }
}
