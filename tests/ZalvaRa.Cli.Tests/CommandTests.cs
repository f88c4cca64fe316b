/*
 * Drives the command-line program end to end. Each test builds a CliContext whose console reads a
 * given input string and writes to in-memory writers, then calls Program.InvokeAsync with the
 * arguments and checks the exit code and the captured standard output and error. Most tests start
 * a ServiceHarness with IpcHostedService, so the gateway's pipe factory reaches the service's
 * dispatcher. Tests that need no running service use a bare MemoryIpcServer, or a named pipe that
 * nobody listens on. Tunnels are set up by writing a generated .conf file into the harness root
 * and importing it, so later commands can find them by name.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZalvaRa.Cli.Ipc;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Platform.Windows.Ipc;
using ZalvaRa.Service.Diagnostics;
using ZalvaRa.Service.Hosting;
using ZalvaRa.Tests;

namespace ZalvaRa.Cli.Tests;

/// <summary>
/// Each command parsed from its arguments through the root command, run through IpcServiceGateway
/// and IpcClient to the service's dispatcher as its Program.cs joins it (ServiceHarness).
/// </summary>
public sealed class CommandTests
{
    /// <summary>
    /// Exit code and the full text written to standard output and standard error during one
    /// invocation.
    /// </summary>
    private sealed record Run(int Exit, string Output, string Error);

    /// <summary>
    /// Runs one CLI invocation. The input feeds the console's reader, which prompts and --message -
    /// read from, and each command opens its gateway through the given pipes. Every call here
    /// passes true as the last CliConsole argument, which
    /// SupportSendWithRedirectedInputNeedsConsentByFlag relies on; the declined-prompt test builds
    /// its own context with false.
    /// </summary>
    private static async Task<Run> RunAsync(IIpcStreamFactory pipes, string input, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var context = new CliContext(new CliText(), new CliConsole(new StringReader(input), output, error, true),
            () => new IpcServiceGateway(pipes));
        // The writers are read only after InvokeAsync completes, so the captured text covers the
        // whole command.
        var exit = await Program.InvokeAsync(context, args);
        return new Run(exit, output.ToString(), error.ToString());
    }

    /// <summary>
    /// configure lets a test change service registrations before the host starts, as the
    /// support-send test does for IDiagnosticsSender. The IPC hosted service must be running before
    /// any CLI call goes through harness.Server.
    /// </summary>
    private static async Task<ServiceHarness> StartAsync(Action<IServiceCollection>? configure = null)
    {
        var harness = ServiceHarness.Create(configure);
        await harness.StartAsync<IpcHostedService>();
        return harness;
    }

    /// <summary>
    /// Makes fresh Curve25519 keys on every call, so two imports under one name still carry
    /// different key material. The key objects are disposed when the method returns; only their
    /// Base64 text survives in the returned string.
    /// </summary>
    private static string Conf()
    {
        using var device = Curve25519KeyGenerator.Generate();
        using var server = Curve25519KeyGenerator.Generate();
        return $"""
            [Interface]
            PrivateKey = {device.PrivateKey.ToBase64String()}
            Address = 10.8.0.2/32

            [Peer]
            PublicKey = {server.PublicKey.ToBase64String()}
            Endpoint = vpn.example.org:51820
            AllowedIPs = 0.0.0.0/0
            """;
    }

    /// <summary>Imports a tunnel through the CLI from a .conf file named after it.</summary>
    private static async Task<Run> ImportAsync(ServiceHarness harness, string name, params string[] more)
    {
        // Without --name, the import takes the file name minus .conf as the tunnel name, as
        // AConfFileIsImportedUnderItsFileNameOrTheGivenName asserts.
        var file = Path.Combine(harness.Root, name + ".conf");
        await File.WriteAllTextAsync(file, Conf());
        // Extra options are spread after the file path, for example ["tunnel", "import", path,
        // "--name", "Head office", "--json"].
        return await RunAsync(harness.Server, "", ["tunnel", "import", file, .. more]);
    }

    [Fact]
    public async Task ATunnelIsConnectedByItsNameAndDisconnected()
    {
        await using var harness = await StartAsync();
        await ImportAsync(harness, "Office");

        // Lower-case "office" reaches the tunnel imported as Office, so connect looks names up
        // ignoring case. --json makes the output a state object.
        var connect = await RunAsync(harness.Server, "", "connect", "office", "--json");
        Assert.Equal(0, connect.Exit);
        var state = JsonDocument.Parse(connect.Output).RootElement;
        Assert.Equal(("connected", "Office"), (state.GetProperty("status").GetString(), state.GetProperty("activeTunnelDisplayName").GetString()));
        // Connecting registers one service with the harness's service control, and disconnecting
        // removes it again.
        Assert.Single(harness.ServiceControl.Services);

        var disconnect = await RunAsync(harness.Server, "", "disconnect");
        Assert.Equal((0, "Disconnected."), (disconnect.Exit, disconnect.Output.Trim()));
        Assert.Empty(harness.ServiceControl.Services);
    }

    [Fact]
    public async Task TheListIsWrittenAsTextOrJson()
    {
        await using var harness = await StartAsync();
        await ImportAsync(harness, "Office");
        await ImportAsync(harness, "Home");
        // Home is connected so that the list has one active entry to mark.
        await RunAsync(harness.Server, "", "connect", "Home");

        var text = await RunAsync(harness.Server, "", "tunnel", "list");
        // The lines are sorted before comparing because the test does not fix the order in which
        // tunnels are listed. '* ' marks the active tunnel and two spaces mark the others.
        Assert.Equal(["  Office (Office)", "* Home (Home)"], text.Output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Order().ToArray());

        var json = await RunAsync(harness.Server, "", "tunnel", "list", "--json");
        // Keyed by displayName so the comparison ignores array order.
        var tunnels = JsonDocument.Parse(json.Output).RootElement.GetProperty("tunnels").EnumerateArray()
            .ToDictionary(tunnel => tunnel.GetProperty("displayName").GetString()!, tunnel => tunnel.GetProperty("isActive").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { ["Home"] = true, ["Office"] = false }, tunnels);
    }

    [Fact]
    public async Task AConfFileIsImportedUnderItsFileNameOrTheGivenName()
    {
        await using var harness = await StartAsync();

        var imported = await ImportAsync(harness, "Office");
        // Only the first output line is compared; the import may print more lines after it.
        Assert.Equal((0, "Saved tunnel Office (Office)."), (imported.Exit, imported.Output.Split(Environment.NewLine)[0]));
        // Reuses the Office file, but --name gives it a different display name, so it does not
        // clash with the first import.
        var named = await ImportAsync(harness, "Office", "--name", "Head office", "--json");
        Assert.Equal("Head office", JsonDocument.Parse(named.Output).RootElement.GetProperty("tunnel").GetProperty("displayName").GetString());

        // The same name again is refused unless --overwrite is given.
        var again = await ImportAsync(harness, "Office");
        // A refused duplicate name exits with 6, and the message points to --overwrite.
        Assert.Equal(6, again.Exit);
        Assert.Contains("--overwrite", again.Error);
        // With --overwrite the import succeeds again under the existing name.
        Assert.Equal(0, (await ImportAsync(harness, "Office", "--overwrite")).Exit);
        // Queries the service directly over IPC, not through the CLI. Only Office and Head office
        // remain, so the overwrite replaced the entry instead of adding one.
        Assert.Equal(2, (await (await harness.ConnectAsync()).ListTunnelsAsync(CancellationToken.None)).Tunnels.Count);
    }

    [Fact]
    public async Task ANewTunnelGetsAKeyPairAndAPresharedKeyShownOnce()
    {
        await using var harness = await StartAsync();
        using var server = Curve25519KeyGenerator.Generate();

        // No private key is given. --preshared-key takes no value: the service generates the key
        // and returns it in the JSON as generatedPresharedKey, and only the public half of the
        // generated device key pair is shown.
        var created = await RunAsync(harness.Server, "", "tunnel", "new", "Lab", "--address", "10.9.0.2/32",
            "--peer-key", server.PublicKey.ToBase64String(), "--endpoint", "lab.example.org:51820",
            "--allowed-ips", "10.9.0.0/24", "--preshared-key", "--json");

        Assert.Equal(0, created.Exit);
        var saved = JsonDocument.Parse(created.Output).RootElement;
        var tunnel = saved.GetProperty("tunnel");
        // Both generated values must decode to exactly TunnelKey.Length bytes.
        Assert.Equal(TunnelKey.Length, Convert.FromBase64String(saved.GetProperty("generatedPresharedKey").GetString()!).Length);
        Assert.Equal(TunnelKey.Length, Convert.FromBase64String(tunnel.GetProperty("publicKey").GetString()!).Length);
        // Reads the saved tunnel back by the id the CLI printed, to check the stored public key,
        // the name and the single peer's key, endpoint and preshared-key flag.
        var details = await (await harness.ConnectAsync()).GetTunnelAsync(tunnel.GetProperty("id").GetString()!, CancellationToken.None);
        Assert.Equal((tunnel.GetProperty("publicKey").GetString(), "Lab"), (details.PublicKey, details.DisplayName));
        var peer = Assert.Single(details.Peers);
        Assert.Equal((server.PublicKey.ToBase64String(), true, "lab.example.org:51820"), (peer.PublicKey, peer.HasPresharedKey, peer.Endpoint));
    }

    [Fact]
    public async Task ANameWithPlusOrEqualsKeepsThemInItsIdAndConnects()
    {
        await using var harness = await StartAsync();
        using var server = Curve25519KeyGenerator.Generate();

        // Names containing '+' and '=' must be created, listed unchanged in both places on each
        // line, and connected by name.
        var created = await RunAsync(harness.Server, "", "tunnel", "new", "Dev+Test", "--address", "10.9.0.2/32",
            "--peer-key", server.PublicKey.ToBase64String(), "--allowed-ips", "10.9.0.0/24");
        Assert.Equal(0, created.Exit);
        Assert.Equal(0, (await ImportAsync(harness, "Home", "--name", "Home=Office")).Exit);

        var list = await RunAsync(harness.Server, "", "tunnel", "list");
        Assert.Equal(["  Dev+Test (Dev+Test)", "  Home=Office (Home=Office)"], list.Output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Order().ToArray());
        Assert.Equal(0, (await RunAsync(harness.Server, "", "connect", "Dev+Test")).Exit);
        Assert.Single(harness.ServiceControl.Services);
    }

    [Fact]
    public async Task AnInvalidNewTunnelEndsOnTheServiceIssues()
    {
        await using var harness = await StartAsync();

        // Both the address and the peer key are malformed, and the JSON error must list an issue
        // for each.
        var refused = await RunAsync(harness.Server, "", "tunnel", "new", "Lab", "--address", "not-an-address",
            "--peer-key", "short", "--allowed-ips", "0.0.0.0/0", "--json");

        // validation_failed comes with exit 7. In --json mode the error object goes to standard
        // output, not standard error.
        Assert.Equal(7, refused.Exit);
        var error = JsonDocument.Parse(refused.Output).RootElement.GetProperty("error");
        Assert.Equal("validation_failed", error.GetProperty("code").GetString());
        var codes = error.GetProperty("issues").EnumerateArray().Select(issue => issue.GetProperty("code").GetString()).ToList();
        Assert.Contains("Tunnel_KeyInvalid", codes);
        Assert.Contains("Tunnel_AddressInvalid", codes);
    }

    [Fact]
    public async Task ATunnelIsRemovedByItsName()
    {
        await using var harness = await StartAsync();
        await ImportAsync(harness, "Office");
        await ImportAsync(harness, "Home");

        // Removal by display name. The JSON reply names the removed tunnel and lists the tunnels
        // left.
        var removed = await RunAsync(harness.Server, "", "tunnel", "remove", "Office", "--json");

        Assert.Equal(0, removed.Exit);
        var output = JsonDocument.Parse(removed.Output).RootElement;
        Assert.Equal("Office", output.GetProperty("removed").GetString());
        Assert.Equal(["Home"], output.GetProperty("tunnels").EnumerateArray().Select(tunnel => tunnel.GetProperty("displayName").GetString()));
    }

    [Fact]
    public async Task SupportSendUploadsWithConsentAndTheMessageFromStandardInput()
    {
        // Registers this test's IDiagnosticsSender before the host starts; the upload is then
        // checked in harness.Api.DiagnosticUploads.
        await using var harness = await StartAsync(services => services.AddSingleton<IDiagnosticsSender, StandInDiagnosticsSender>());

        // "-" as the --message value reads the message from standard input. The metadata check
        // shows that the trailing newline is dropped.
        var sent = await RunAsync(harness.Server, "The tunnel drops every hour.\n", "support", "send", "--consent", "--message", "-");

        Assert.Equal(0, sent.Exit);
        var upload = Assert.Single(harness.Api.DiagnosticUploads);
        Assert.Equal($"Diagnostics sent. Reference: {upload.Reference}", sent.Output.Trim());
        Assert.Equal("The tunnel drops every hour.", upload.Metadata["userMessage"]!.GetValue<string>());
    }

    [Fact]
    public async Task SupportSendWithRedirectedInputNeedsConsentByFlag()
    {
        await using var harness = await StartAsync();

        // An answer is supplied, but with the console built as in RunAsync the "y" is not taken as
        // consent: the command exits with 2, hints at --consent, and uploads nothing.
        var refused = await RunAsync(harness.Server, "y\n", "support", "send");

        Assert.Equal(2, refused.Exit);
        Assert.Contains("--consent", refused.Error);
        Assert.Empty(harness.Api.DiagnosticUploads);
    }

    [Fact]
    public async Task SupportSendDeclinedAtThePromptIsCancelled()
    {
        var error = new StringWriter();
        // Built by hand with false as the last CliConsole argument so that the prompt is shown;
        // the input "n" declines it.
        var context = new CliContext(new CliText(), new CliConsole(new StringReader("n\n"), new StringWriter(), error, false),
            () => new IpcServiceGateway(new MemoryIpcServer()));

        // Declining exits with 130. The prompt and the refusal both go to standard error on the
        // same line.
        Assert.Equal(130, await Program.InvokeAsync(context, ["support", "send"]));
        Assert.Contains("Send the diagnostics? [y/N] Nothing was sent.", error.ToString());
    }

    [Fact]
    public async Task SupportContactSaysThatNoneIsSetUp()
    {
        // Runs against a bare MemoryIpcServer with no harness started.
        var contact = await RunAsync(new MemoryIpcServer(), "", "support", "contact");

        Assert.Equal((0, "No support contact is set up for this copy."), (contact.Exit, contact.Output.Trim()));
    }

    [Fact]
    public async Task AnUnknownTunnelNameIsNotFound()
    {
        await using var harness = await StartAsync();
        await ImportAsync(harness, "Office");

        // An unknown name exits with 5, writes the message to standard error, and registers no
        // service.
        var connect = await RunAsync(harness.Server, "", "connect", "Home");

        Assert.Equal((5, "No tunnel is named Home."), (connect.Exit, connect.Error.Trim()));
        Assert.Empty(harness.ServiceControl.Services);
    }

    [Fact]
    public async Task AMissingArgumentIsAUsageError()
    {
        // connect without its tunnel name exits with 2, and the usage text on standard error names
        // the command.
        var connect = await RunAsync(new MemoryIpcServer(), "", "connect");

        Assert.Equal(2, connect.Exit);
        Assert.Contains("connect", connect.Error);
    }

    [Fact]
    public async Task AServiceThatIsNotRunningIsUnreachable()
    {
        // A unique pipe name that no server listens on, with a 200 ms limit passed to the factory
        // so the test ends quickly.
        var pipes = new NamedPipeStreamFactory("ZalvaRa.Cli.Tests." + Guid.NewGuid().ToString("N"),
            new ServicePipeServerVerifier("ZalvaRa"), TimeSpan.FromMilliseconds(200));

        var list = await RunAsync(pipes, "", "tunnel", "list");

        // A failed connection maps to exit 3 and a message that the service is stopped or
        // starting.
        Assert.Equal((3, "The VPN service can't be reached: it is stopped or starting."), (list.Exit, list.Error.Trim()));
    }
}
