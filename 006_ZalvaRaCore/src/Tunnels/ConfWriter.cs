using System.Globalization;
using System.Text;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// Writes a <see cref="TunnelConfiguration"/> as the text of a WireGuard <c>.conf</c>, in the form
/// <see cref="ConfParser"/> reads back.
/// </summary>
public static class ConfWriter
{
    /// <summary>
    /// The configuration as UTF-8 bytes, which hold its keys: the caller zeroes them after use.
    /// </summary>
    /// <exception cref="ArgumentException">A value holds a line break or a comment sign, so it would not read back as written.</exception>
    public static byte[] WriteUtf8(TunnelConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var builder = new StringBuilder();
        var device = configuration.Interface;
        builder.Append("[Interface]\n");
        Line(builder, "# DisplayName", configuration.DisplayName);
        Line(builder, "PrivateKey", device.PrivateKey?.ToBase64String());
        List(builder, "Address", device.Addresses);
        List(builder, "DNS", [.. device.DnsServers, .. device.DnsSearchDomains]);
        Line(builder, "MTU", Number(device.Mtu));
        Line(builder, "ListenPort", Number(device.ListenPort));

        foreach (var peer in configuration.Peers)
        {
            builder.Append("\n[Peer]\n");
            Line(builder, "PublicKey", peer.PublicKey?.ToBase64String());
            Line(builder, "PresharedKey", peer.PresharedKey?.ToBase64String());
            List(builder, "AllowedIPs", peer.AllowedIps);
            Line(builder, "Endpoint", peer.Endpoint);
            Line(builder, "# FallbackPort", Number(peer.FallbackPort));
            Line(builder, "PersistentKeepalive", Number(peer.PersistentKeepalive));
        }

        var bytes = Encoding.UTF8.GetBytes(builder.ToString());
        builder.Clear();
        return bytes;
    }

    private static string? Number(int? value) => value?.ToString(CultureInfo.InvariantCulture);

    private static void List(StringBuilder builder, string key, IReadOnlyList<string> values)
    {
        if (values.Count > 0)
        {
            Line(builder, key, string.Join(", ", values));
        }
    }

    private static void Line(StringBuilder builder, string key, string? value)
    {
        if (value is null)
        {
            return;
        }
        // A value that would end the line, or start a comment outside one, would read back as
        // something else.
        if (value.AsSpan().IndexOfAny("\r\n\u0085\u2028\u2029") >= 0 || value.Trim().Length != value.Length
            || (!key.StartsWith('#') && value.Contains('#', StringComparison.Ordinal)))
        {
            throw new ArgumentException($"The value of {key.TrimStart('#', ' ')} cannot be written to a .conf.", nameof(value));
        }
        builder.Append(key).Append(" = ").Append(value).Append('\n');
    }
}
