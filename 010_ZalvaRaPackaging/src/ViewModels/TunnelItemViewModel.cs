/*
 * Builds one read-only row for a tunnel list. The constructor turns a project, a tunnel and a
 * precomputed issue count into localized display strings once, so the stored text does not follow
 * later changes to the tunnel. Only Id and IsEnabled read the tunnel live. The caller's actions
 * callback runs last and receives the finished row.
 */
using System.Globalization;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Packaging.Projects;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packaging.ViewModels;

public sealed class TunnelItemViewModel : IListRecord
{
    public TunnelItemViewModel(
        PackagerProject project,
        ProjectTunnel tunnel,
        int issueCount,
        CultureInfo culture,
        Func<TunnelItemViewModel, IReadOnlyList<ListAction>> actions)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(tunnel);
        ArgumentNullException.ThrowIfNull(actions);
        Tunnel = tunnel;

        // ActionsLabel uses this name unwrapped, while NameText wraps it in the disabled format
        // when the tunnel is off.
        var name = ProjectValidation.NameOf(project, tunnel);
        var notDefined = PackagerText.Format("Common_NoValue", culture);
        NameText = tunnel.Enabled ? name : PackagerText.Format("Tunnel_DisabledName", culture, name);
        EndpointText = string.IsNullOrWhiteSpace(tunnel.Template.Endpoint) ? notDefined : tunnel.Template.Endpoint;
        NetworkText = string.IsNullOrWhiteSpace(tunnel.Pool.Cidr) ? notDefined : tunnel.Pool.Cidr!;
        // The port is formatted with the invariant culture so its digits do not depend on the
        // display culture, e.g. 51820 stays "51820". A missing interface name hides the port
        // entirely.
        InterfaceText = string.IsNullOrWhiteSpace(tunnel.Router.InterfaceName)
            ? notDefined
            : PackagerText.Format("Tunnel_InterfaceFormat", culture,
                tunnel.Router.InterfaceName!, tunnel.Router.ListenPort.ToString(CultureInfo.InvariantCulture));

        // DevicesText shows two counts: devices the project lists for this tunnel, and devices
        // that receive it and have a key record with HasKeys set. A receiving device without keys
        // counts only in the first.
        var received = project.DevicesOf(tunnel).Count;
        var withKeys = project.Devices.Count(device => project.Receives(device, tunnel)
            && device.KeysFor(tunnel.Id) is { } record && record.HasKeys);
        DevicesText = PackagerText.Format("Tunnel_DevicesFormat", culture, received, withKeys);

        StateText = PackagerText.Format(tunnel.Enabled ? "Tunnel_StateActive" : "Tunnel_StateDisabled", culture);
        // Only zero reads as ready; any other value, even a negative one, shows the issue text
        // with that number.
        CheckText = issueCount == 0
            ? PackagerText.Format("Tunnel_CheckReady", culture)
            : PackagerText.Format("Tunnel_CheckIssues", culture, issueCount);
        ActionsLabel = PackagerText.Format("Tunnel_ActionsFor", culture, name);
        IsReady = issueCount == 0;
        // Runs last so the callback sees every property already set.
        Actions = actions(this);
    }

    public ProjectTunnel Tunnel { get; }

    public Guid Id => Tunnel.Id;

    public bool IsEnabled => Tunnel.Enabled;

    public bool IsReady { get; }

    public string NameText { get; }

    public string EndpointText { get; }

    public string NetworkText { get; }

    public string InterfaceText { get; }

    public string DevicesText { get; }

    public string StateText { get; }

    public string CheckText { get; }

    public string ActionsLabel { get; }

    public IReadOnlyList<ListAction> Actions { get; }
}
