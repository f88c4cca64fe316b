using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ZalvaRa.Core.Diagnostics;
using ZalvaRa.Installer.Actions;
using ZalvaRa.Service.Device;

namespace ZalvaRa.Service.Security;

/// <summary>
/// Pinned trust of the vendor's own server, as the service sees it.
///
/// This is the service's counterpart of the Installer's safe channel
/// (<c>PinnedServerTrust</c>), on the <c>System.Net.Security</c> stack the
/// service runs on (device client, profile refresh).
///
/// Built from the same material as the Installer's
/// (<see cref="PinnedServerTrust.Load"/>), so a certificate that passes the
/// install passes the service. Every SSL policy error on the vendor's API
/// hosts is judged by the pinned policy — except the one exception the
/// installer owns (<see cref="PinnedServerTrust.IsOnlyOfflineRevocation"/>).
/// </summary>
public sealed class ApiServerTrust
{
    private readonly PinnedServerTrust _pinned;
    private readonly HashSet<string> _hosts;
    private readonly Action<string>? _log;

    public ApiServerTrust(
        PinnedServerTrust pinned, IEnumerable<Uri> apiAddresses, Action<string>? log)
    {
        ArgumentNullException.ThrowIfNull(pinned);
        ArgumentNullException.ThrowIfNull(apiAddresses);

        _pinned = pinned;
        // Only absolute https addresses become pinned hosts. Null entries, relative addresses and
        // other schemes are dropped without error, and duplicates collapse into one entry.
        _hosts = new HashSet<string>(
            apiAddresses.OfType<Uri>()
                .Where(address => address.IsAbsoluteUri && address.Scheme == Uri.UriSchemeHttps)
                .Select(address => Normalize(address.IdnHost)),
            StringComparer.Ordinal);
        _log = log;
    }

    /// <summary>The API hosts to pin.</summary>
    public IReadOnlyCollection<string> Hosts => _hosts;

    /// <summary>
    /// The callback to install on <c>HttpClientHandler.ServerCertificateCustomValidationCallback</c>
    /// of a client speaking to this vendor's API (the device client and the
    /// profile refresh).
    /// Pinning is bounded by <see cref="IsApiHost"/>.
    /// </summary>
    public RemoteCertificateValidationCallback Callback =>
        (sender, certificate, chain, errors) => Validate(
            (sender as SslStream)?.TargetHostName, certificate as X509Certificate2, chain, errors);

    public static ApiServerTrust Load(System.Reflection.Assembly assembly, Action<string>? log)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        return new ApiServerTrust(
            PinnedServerTrust.Load(assembly),
            [
                DeviceApiFactory.BaseAddress(assembly),
                InstallKeyTransport.BaseAddress(assembly),
                DiagnosticUpload.ConfiguredEndpoint(assembly),
            ],
            log);
    }

    /// <summary>True when the host is one of the vendor's API hosts — only then is pinning due.</summary>
    public bool IsApiHost(string? host) => !string.IsNullOrEmpty(host) && _hosts.Contains(Normalize(host));

    /// <summary>
    /// The vendor's decision over one validation, as the installer's transport
    /// makes it. Guards that hold for any host first: an authority certificate
    /// is refused even when the platform accepted it; a chain without errors
    /// passes; the platform's errors are overlooked only when they are the one
    /// offline-revocation exception this product accepts.
    /// Any other error on a host that is not an API host fails the validation;
    /// on the vendor's API host the pinned policy decides.
    /// </summary>
    public bool Validate(
        string? host, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // Runs before the no-error check, so a certification-authority certificate is refused even
        // when the platform found no fault with the chain.
        if (certificate is not null && PinnedServerTrust.IsAuthority(certificate))
        {
            _log?.Invoke("server certificate refused: it is a certification authority");
            return false;
        }

        if (errors == SslPolicyErrors.None)
        {
            return true;
        }

        // Applies to every host, API host or not. It is the only case where a platform error is
        // accepted without the pinned policy.
        if (certificate is not null && PinnedServerTrust.IsOnlyOfflineRevocation(chain, errors))
        {
            _log?.Invoke("server certificate accepted; revocation server unreachable " +
                "(accepted without revocation check)");
            return true;
        }

        // A non-API host with any remaining error is refused outright. A null host, from a sender
        // that is not an SslStream, always lands here.
        if (!IsApiHost(host))
        {
            return false;
        }

        // A null reason means the pinned policy accepts the certificate. The diagnostic is logged
        // whether the policy accepts or refuses.
        string? reason = _pinned.Validate(certificate, chain, errors, out string? diagnostic);
        if (diagnostic is not null)
        {
            _log?.Invoke(diagnostic);
        }

        return reason is null;
    }

    /// <summary>
    /// Trailing dots are trimmed and the host is upper-cased, so "Api.Example.com." and
    /// "api.example.com" match under the ordinal comparer.
    /// </summary>
    private static string Normalize(string host) => host.TrimEnd('.').ToUpperInvariant();
}
