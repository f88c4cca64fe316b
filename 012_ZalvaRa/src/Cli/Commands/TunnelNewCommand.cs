/*
 * Builds the "new" subcommand, which defines a tunnel with exactly one peer from command-line
 * options. The Curve25519 key pair is generated in this process, and only the private half goes to
 * the service, as base64. The peer's public key, allowed IPs and the tunnel's addresses are
 * required, while DNS, endpoint and keepalive may be left out. The service's answer and any
 * generated pre-shared key are then printed by CliOutput.
 */
using System.CommandLine;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Cli.Commands;

/// <summary>
/// "tunnel new &lt;name&gt;": a tunnel to one server, with a key pair made here. The service keeps
/// the private key and answers with the public key to give the server; with --preshared-key a
/// pre-shared key is made too and shown this once.
/// </summary>
internal static class TunnelNewCommand
{
    public static Command Create(CliContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var text = context.Text;
        var nameArgument = new Argument<string>(text.Get("HelpName_TunnelName")) { Description = text.Get("Argument_NewTunnelName") };
        // Required options are checked by the parser, so GetRequiredValue below always finds a
        // value. An option of type string[] can be repeated to give several addresses.
        var address = new Option<string[]>("--address") { Description = text.Get("Option_Address"), Required = true };
        var dns = new Option<string[]>("--dns") { Description = text.Get("Option_Dns") };
        var peerKey = new Option<string>("--peer-key") { Description = text.Get("Option_PeerKey"), Required = true };
        var endpoint = new Option<string>("--endpoint") { Description = text.Get("Option_Endpoint") };
        var allowedIps = new Option<string[]>("--allowed-ips") { Description = text.Get("Option_AllowedIps"), Required = true };
        var keepalive = new Option<int?>("--keepalive") { Description = text.Get("Option_Keepalive") };
        var presharedKey = new Option<bool>("--preshared-key") { Description = text.Get("Option_PresharedKey") };

        var command = new Command("new", text.Get("Command_TunnelNew"))
        {
            nameArgument,
            address,
            dns,
            peerKey,
            endpoint,
            allowedIps,
            keepalive,
            presharedKey
        };
        command.SetAction((parseResult, cancellationToken) => context.RunAsync(
            parseResult,
            async (gateway, output, token) =>
            {
                // Both key objects are disposed only when the action returns, after the request is
                // sent and the output written. The base64 strings taken from them are plain
                // strings that stay usable.
                using var keys = Curve25519KeyGenerator.Generate();
                // Without --preshared-key, preshared is null, so generatedPresharedKey is null and
                // the peer is saved without a pre-shared key.
                using var preshared = parseResult.GetValue(presharedKey) ? PresharedKeyGenerator.Generate() : null;
                var generatedPresharedKey = preshared?.ToBase64String();
                // No id: the service makes one from the display name.
                var details = await gateway.SaveTunnelAsync(new SaveTunnelRequest
                {
                    DisplayName = parseResult.GetRequiredValue(nameArgument),
                    PrivateKey = keys.PrivateKey.ToBase64String(),
                    Addresses = parseResult.GetRequiredValue(address),
                    DnsServers = parseResult.GetValue(dns) ?? [],
                    Peers =
                    [
                        new SaveTunnelPeer
                        {
                            // Endpoint and PersistentKeepalive stay null when their options are
                            // absent, because GetValue returns the type's default, while a missing
                            // --dns becomes an empty array.
                            PublicKey = parseResult.GetRequiredValue(peerKey),
                            PresharedKey = generatedPresharedKey,
                            Endpoint = parseResult.GetValue(endpoint),
                            AllowedIps = parseResult.GetRequiredValue(allowedIps),
                            PersistentKeepalive = parseResult.GetValue(keepalive),
                        }
                    ],
                }, token).ConfigureAwait(false);
                // Passing the key lets CliOutput print it in text mode and put it in
                // GeneratedPresharedKey in JSON.
                output.WriteTunnelSaved(details, generatedPresharedKey);
                return 0;
            },
            cancellationToken));
        return command;
    }
}
