using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// The connections to the management API. Its routes base is compiled into the build
/// (<see cref="RoutesBaseMetadata"/>) and is the pin every enrolled configuration's address must
/// match (<see cref="ApiAddressPin"/>); each connection presents this device's client certificate
/// and follows no redirect, so it never leaves the address it was given.
/// </summary>
internal sealed partial class ConfiguratorHttpFactory : IConfiguratorHttpFactory
{
    /// <summary>The assembly metadata key of the build's routes base (<c>https://host/…/v1/vpn/</c>).</summary>
    public const string RoutesBaseMetadata = "ZalvaRa.ConfiguratorRoutesBase";

    public ConfiguratorHttpFactory(Assembly assembly, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var value = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == RoutesBaseMetadata)?.Value;
        if (value is null)
        {
            Log.NoRoutesBase(logger);
        }
        // Only an address the pin can hold to is taken: https on port 443, without user, query or
        // fragment, ending with a slash so the routes resolve under it.
        else if (Uri.TryCreate(value, UriKind.Absolute, out var routes) && routes.AbsolutePath.EndsWith('/')
                 && ApiAddressPin.Matches(routes, routes))
        {
            DefaultRoutesBase = routes;
        }
        else
        {
            Log.RoutesBaseRefused(logger, value);
        }
    }

    /// <summary>Null when the build names no usable address: then every enrolment is refused.</summary>
    public Uri? DefaultRoutesBase { get; }

    public HttpClient Create(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ClientCertificateOptions = ClientCertificateOption.Manual,
        };
        handler.ClientCertificates.Add(certificate);
        return new HttpClient(handler);
    }

    private static partial class Log
    {
        [LoggerMessage(EventId = 2792, Level = LogLevel.Warning, Message = "The build names no management API; enrolment is refused.")]
        public static partial void NoRoutesBase(ILogger logger);

        [LoggerMessage(EventId = 2793, Level = LogLevel.Warning, Message = "The build's management API address {Address} is not an https routes base on port 443; enrolment is refused.")]
        public static partial void RoutesBaseRefused(ILogger logger, string address);
    }
}
