/*
 * Turns the service's answers and the CLI's own errors into console output, choosing between
 * localized text lines and one JSON document per call from the json flag. In JSON mode errors also
 * go to standard output as the document. In text mode, validation issues and warnings are written
 * to standard error. Core's validation issues are first turned into IssueOutput records with
 * localized messages, so both forms carry the same text.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using ZalvaRa.Cli.Output.Json;
using ZalvaRa.Core.Resources;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Cli.Output;

/// <summary>
/// Writes what a command has to say: plain text, or with <c>--json</c> one indented JSON document
/// on standard output through <see cref="CliJsonContext"/>. Text errors go to standard error.
/// </summary>
internal sealed class CliOutput(CliConsole console, CliText text, bool json)
{
    /// <summary>Writes <paramref name="error"/> and returns its exit code.</summary>
    public int WriteError(CliError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // When the error has no issues this stays null rather than an empty list, and WriteIssues
        // then writes nothing.
        var issues = error.Issues?.Select(Issue).ToList();
        if (json)
        {
            Write(new ErrorOutput { Error = new ErrorDetailOutput { Code = error.Code, Message = error.Message, Issues = issues } },
                CliJsonContext.Default.ErrorOutput);
        }
        else
        {
            console.Error.WriteLine(error.Message);
            WriteIssues(issues);
        }
        // The exit code comes from the error itself, so callers return this value as the command's
        // result, as TunnelRemoveCommand does.
        return error.ExitCode;
    }

    public void WriteConnected(ServiceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (json)
        {
            Write(Status(state), CliJsonContext.Default.StatusOutput);
            return;
        }
        // Falls back from the display name to the tunnel id, then to "-" when the service reports
        // no active tunnel.
        console.Output.WriteLine(text.Format("Connected", state.ActiveTunnelDisplayName ?? state.ActiveTunnel ?? "-"));
    }

    public void WriteDisconnected(ServiceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (json)
        {
            // Connect and disconnect share the same JSON status shape; only the text differs.
            Write(Status(state), CliJsonContext.Default.StatusOutput);
            return;
        }
        console.Output.WriteLine(text.Get("Disconnected"));
    }

    public void WriteDiagnosticsReceipt(DiagnosticsReceipt receipt, string message)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (json)
        {
            // In JSON the receipt is serialized whole, whether it has a reference or not. The
            // stdout-or-stderr choice below applies to text mode only.
            Write(receipt, CliJsonContext.Default.DiagnosticsReceipt);
            return;
        }
        // Only a receipt with a reference is a success; every other one is told on standard error.
        (receipt.Reference is null ? console.Error : console.Output).WriteLine(message);
    }

    public void WriteSupportContact(SupportContactOutput contact)
    {
        ArgumentNullException.ThrowIfNull(contact);
        if (json)
        {
            Write(contact, CliJsonContext.Default.SupportContactOutput);
            return;
        }
        (string Key, string? Value)[] lines =
        [
            ("Contact_Url", contact.Url),
            ("Contact_Email", contact.Email),
            ("Contact_Phone", contact.Phone),
            ("Contact_PhoneTollFree", contact.PhoneTollFree),
        ];
        // Only the contact fields that have a value are listed. With just an e-mail, one line is
        // written; with none, the Contact_None text is written instead.
        var given = lines.Where(line => line.Value is not null).ToList();
        if (given.Count == 0)
        {
            console.Output.WriteLine(text.Get("Contact_None"));
        }
        foreach (var (key, value) in given)
        {
            console.Output.WriteLine(text.Format(key, value!));
        }
    }

    public void WriteTunnelList(TunnelList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        if (json)
        {
            Write(new TunnelListOutput { Tunnels = Summaries(list) }, CliJsonContext.Default.TunnelListOutput);
            return;
        }
        // An empty list prints one line saying so, and the loop below then writes nothing.
        if (list.Tunnels.Count == 0)
        {
            console.Output.WriteLine(text.Get("Tunnel_ListEmpty"));
        }
        // Each line is the marker, then the formatted name and id, then the locked suffix for a
        // locked tunnel. An active locked tunnel starts with "* " and ends with
        // Tunnel_LockedSuffix's text.
        foreach (var tunnel in list.Tunnels)
        {
            // The active tunnel is marked with a star, as in the tray's list.
            console.Output.WriteLine((tunnel.IsActive ? "* " : "  ")
                + text.Format("Tunnel_ListItem", tunnel.DisplayName, tunnel.Id)
                + (tunnel.IsLocked ? text.Get("Tunnel_LockedSuffix") : string.Empty));
        }
    }

    /// <summary>
    /// A saved or imported tunnel. <paramref name="generatedPresharedKey"/> is given only by the
    /// command that made it: the service never returns a pre-shared key.
    /// </summary>
    public void WriteTunnelSaved(TunnelDetails tunnel, string? generatedPresharedKey)
    {
        ArgumentNullException.ThrowIfNull(tunnel);
        // When the service sends no warnings this becomes an empty list, so the JSON warnings
        // value is never null.
        var warnings = tunnel.Warnings?.Select(Issue).ToList() ?? [];
        if (json)
        {
            // A missing public key becomes an empty string in JSON, while the text form below
            // leaves that line out.
            Write(new TunnelSavedOutput
            {
                Tunnel = new TunnelOutput
                {
                    Id = tunnel.Id,
                    DisplayName = tunnel.DisplayName,
                    IsLocked = tunnel.IsLocked,
                    IsActive = tunnel.IsActive,
                    PublicKey = tunnel.PublicKey ?? string.Empty,
                    Addresses = tunnel.Addresses,
                    DnsServers = tunnel.DnsServers,
                    DnsSearchDomains = tunnel.DnsSearchDomains,
                    Mtu = tunnel.Mtu,
                    Peers = [.. tunnel.Peers.Select(peer => new PeerOutput
                    {
                        PublicKey = peer.PublicKey,
                        HasPresharedKey = peer.HasPresharedKey,
                        Endpoint = peer.Endpoint,
                        FallbackPort = peer.FallbackPort,
                        AllowedIps = peer.AllowedIps,
                        PersistentKeepalive = peer.PersistentKeepalive,
                    })],
                },
                Warnings = warnings,
                GeneratedPresharedKey = generatedPresharedKey,
            }, CliJsonContext.Default.TunnelSavedOutput);
            return;
        }
        console.Output.WriteLine(text.Format("Tunnel_Saved", tunnel.DisplayName, tunnel.Id));
        if (tunnel.PublicKey is not null)
        {
            console.Output.WriteLine(text.Format("Tunnel_PublicKey", tunnel.PublicKey));
        }
        if (generatedPresharedKey is not null)
        {
            console.Output.WriteLine(text.Format("Tunnel_PresharedKey", generatedPresharedKey));
        }
        // Warnings come last and go to standard error, so standard output holds only the saved
        // tunnel's lines.
        WriteIssues(warnings);
    }

    public void WriteTunnelRemoved(TunnelSummary removed, TunnelList remaining)
    {
        ArgumentNullException.ThrowIfNull(removed);
        ArgumentNullException.ThrowIfNull(remaining);
        if (json)
        {
            // JSON gives the removed tunnel's id plus the remaining tunnels; text names the
            // removed tunnel by display name only.
            Write(new TunnelRemovedOutput { Removed = removed.Id, Tunnels = Summaries(remaining) },
                CliJsonContext.Default.TunnelRemovedOutput);
            return;
        }
        console.Output.WriteLine(text.Format("Tunnel_Removed", removed.DisplayName));
    }

    /// <summary>
    /// Each call writes one serialized document followed by a newline, using the type's metadata
    /// from CliJsonContext.
    /// </summary>
    private void Write<T>(T value, JsonTypeInfo<T> typeInfo) =>
        console.Output.WriteLine(JsonSerializer.Serialize(value, typeInfo));

    private void WriteIssues(IReadOnlyList<IssueOutput>? issues)
    {
        foreach (var issue in issues ?? [])
        {
            // An issue without a field shows "-" in its place: Field "Address" with message "bad"
            // prints as "  Address: bad", and no field prints "  -: bad".
            console.Error.WriteLine($"  {issue.Field ?? "-"}: {issue.Message}");
        }
    }

    private static List<TunnelSummaryOutput> Summaries(TunnelList list) =>
        [.. list.Tunnels.Select(tunnel => new TunnelSummaryOutput
        {
            Id = tunnel.Id,
            DisplayName = tunnel.DisplayName,
            IsLocked = tunnel.IsLocked,
            IsActive = tunnel.IsActive,
        })];

    /// <summary>An issue in Core's words: the message of its code, after its line number if it has one.</summary>
    private static IssueOutput Issue(ValidationIssue issue)
    {
        // Key is passed as the code message's argument, or an empty string when the issue has
        // none.
        var message = LocalizedMessages.Format(issue.Code, issue.Key ?? string.Empty);
        if (issue.Line is { } line and > 0)
        {
            message = LocalizedMessages.Format("Conf_LineFormat", line, message);
        }
        // Option is always null here. Line keeps the raw value even when it was not put into the
        // message.
        return new IssueOutput { Field = issue.Field, Option = null, Code = issue.Code, Message = message, Line = issue.Line };
    }

    /// <summary>
    /// Nullable strings become empty strings in the JSON status; all other values are copied as
    /// they come.
    /// </summary>
    private static StatusOutput Status(ServiceState state) => new()
    {
        Status = state.Status,
        ActiveTunnel = state.ActiveTunnel ?? string.Empty,
        ActiveTunnelDisplayName = state.ActiveTunnelDisplayName ?? string.Empty,
        ConnectedSince = state.ConnectedSince,
        LastHandshake = state.LastHandshake,
        ReceivedBytes = state.ReceivedBytes,
        SentBytes = state.SentBytes,
        ErrorCode = state.ErrorCode ?? string.Empty,
        ManualTunnelsAllowed = state.ManualTunnelsAllowed,
        CanConnect = state.CanConnect,
        CanDisconnect = state.CanDisconnect,
        CanManageTunnels = state.CanManageTunnels,
        CanAddTunnels = state.CanAddTunnels,
        CanEditTunnels = state.CanEditTunnels,
        CanDeleteTunnels = state.CanDeleteTunnels,
        CanImportTunnels = state.CanImportTunnels,
        CanViewDetails = state.CanViewDetails,
        PolicySource = state.PolicySource,
        PolicyErrorCode = state.PolicyErrorCode ?? string.Empty,
        PolicyRefreshedAt = state.PolicyRefreshedAt,
        PolicyRefreshFailed = state.PolicyRefreshFailed,
    };
}
