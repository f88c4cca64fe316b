using ZalvaRa.Platform.Windows.Updates;

namespace ZalvaRa.Cli;

// Production CLI wiring: the MSI inspector and the embedded-trust Authenticode verifier.
internal sealed record CliUpdateTools(IMsiInspector Inspector, Func<IAuthenticodeVerifier> CreateVerifier)
{
    /// <summary>
    /// The verifier factory reloads embedded trust settings on each call, so every verifier gets
    /// its own instance and checks signatures against the system clock.
    /// </summary>
    public static CliUpdateTools CreateDefault() => new(
        new WindowsMsiInspector(),
        () => new WindowsAuthenticodeVerifier(EmbeddedUpdateSettings.Load(typeof(CliUpdateTools).Assembly).Trust, false, TimeProvider.System));
}
