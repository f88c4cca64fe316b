using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using ZalvaRa.Core.Device;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Installer.Actions;
using ZalvaRa.Service.Security;

namespace ZalvaRa.Service.Device;

/// <summary>
/// Builds the device API client: the server URL embedded in the assembly
/// (<c>ZalvaRa.DeviceApiBaseUrl</c>) and the transport
/// <see cref="ZalvaRa.Installer.Actions.InstallKeyTransport"/> the installer used, validated
/// against the <see cref="ApiServerTrust"/>.
/// </summary>
public static class DeviceApiFactory
{
    /// <summary>The assembly metadata key the host embeds the device API base URL under.</summary>
    public const string BaseUrlMetadata = "ZalvaRa.DeviceApiBaseUrl";

    /// <summary>The embedded device API base address; null when absent or not a valid base address.</summary>
    public static Uri? BaseAddress(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        string? value = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == BaseUrlMetadata)?.Value;
        // A relative or malformed value yields null, and so does one that fails the base-address
        // check; Create then returns the unavailable API.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            && InstallKeyDerivation.IsBaseAddress(uri)
            ? uri
            : null;
    }

    /// <summary>
    /// The device API the actions use; an unavailable one (no embedded URL) when the client is
    /// not configured, so calls fail cleanly instead of at construction.
    /// </summary>
    public static IDeviceApi Create(Assembly assembly, TimeProvider time, Action<string>? log = null)
    {
        Uri? baseAddress = BaseAddress(assembly);
        return baseAddress == null
            ? new UnavailableDeviceApi()
            : new DeviceApiClient(new HttpClient(CreateHandler(ApiServerTrust.Load(assembly, log)))
            {
                // No client-side timeout: the polling bounds its own waits.
                Timeout = Timeout.InfiniteTimeSpan,
            }, baseAddress, time);
    }

    /// <summary>
    /// The transport, built like the installer's one
    /// (<see cref="ZalvaRa.Installer.Actions.InstallKeyTransport.CreateHandler"/>) without
    /// default proxy credentials, validating the server against the given trust.
    /// </summary>
    public static HttpClientHandler CreateHandler(ApiServerTrust trust)
    {
        ArgumentNullException.ThrowIfNull(trust);
        HttpClientHandler handler = InstallKeyTransport.CreateHandler(null);
        // Cleared after the installer's handler is built, so a proxy does not receive the user's
        // default credentials.
        handler.DefaultProxyCredentials = null;
        // The parameters are typed nullable to match the delegate type.
        handler.ServerCertificateCustomValidationCallback = (
            HttpRequestMessage? request,
            X509Certificate2? certificate,
            X509Chain? chain,
            SslPolicyErrors errors) =>
                trust.Validate(request?.RequestUri?.IdnHost, certificate, chain, errors);
        return handler;
    }
}
