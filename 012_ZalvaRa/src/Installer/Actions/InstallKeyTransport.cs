namespace ZalvaRa.Installer.Actions;

using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Sockets = System.Net.Sockets;

/// <summary>
/// Embedded deployment parameters (assembly metadata) and transport policy for the account helpers:
/// HTTPS base of the website, edition identifier and server trust policy.
/// </summary>
public static class InstallKeyTransport
{
    /// <summary>Assembly metadata key: HTTPS base of the website, with path (e.g. https://host.example/path/).</summary>
    public const string BaseUrlMetadata = "ZalvaRa.InstallKeyBaseUrl";

    /// <summary>Assembly metadata key: edition identifier of the distributable, not confidential.</summary>
    public const string EditionMetadata = "ZalvaRa.EditionId";

    /// <summary>Edition identifier of the product, or null without stamping.</summary>
    public static string Edition(Assembly assembly)
    {
        if (assembly == null)
        {
            throw new System.ArgumentNullException(nameof(assembly));
        }

        // The first attribute with this key and a valid value wins; invalid values are skipped.
        foreach (AssemblyMetadataAttribute attribute in assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
        {
            if (attribute.Key == EditionMetadata && InstallKeyCrypto.IsEdition(attribute.Value))
            {
                return attribute.Value;
            }
        }

        return null;
    }

    /// <summary>Embedded base, or null without stamping or with an address not in the shape of a base.</summary>
    public static System.Uri BaseAddress(Assembly assembly)
    {
        if (assembly == null)
        {
            throw new System.ArgumentNullException(nameof(assembly));
        }

        foreach (AssemblyMetadataAttribute attribute in assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
        {
            if (attribute.Key == BaseUrlMetadata && System.Uri.TryCreate(attribute.Value, System.UriKind.Absolute, out var address) && InstallKeyFetcher.IsBaseAddress(address))
            {
                return address;
            }
        }

        return null;
    }

    /// <summary>
    /// Validation callback for deployments with a pinned service: a server certificate that is a certification authority
    /// is refused; on the base host the pinned trust applies when the system validation fails.
    /// Outside the base host, off-base validation applies.
    /// </summary>
    public static bool ValidateServer(PinnedServerTrust trust, System.Uri baseAddress, System.Uri requestAddress, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors, System.Action<string> log)
    {
        if (trust == null || baseAddress == null)
        {
            throw new System.ArgumentNullException(trust == null ? nameof(trust) : nameof(baseAddress));
        }

        // A server certificate that is a CA is refused before any other rule, including on the
        // base host.
        if (certificate != null && PinnedServerTrust.IsAuthority(certificate))
        {
            log?.Invoke("server certificate refused: it is a certification authority");
            return false;
        }

        // Requests to other hosts never get the pinned fallback.
        if (!ConfigDownloader.IsBaseHost(requestAddress, baseAddress))
        {
            return ValidateStrict(certificate, chain, errors, log);
        }

        // An offline revocation server alone does not block the base host.
        if (errors == SslPolicyErrors.None || PinnedServerTrust.IsOnlyOfflineRevocation(chain, errors))
        {
            if (errors != SslPolicyErrors.None)
            {
                log?.Invoke("server certificate accepted by Windows; revocation server unreachable (accepted without revocation check)");
            }

            return true;
        }

        var status = trust.Validate(certificate, chain, errors, out var note);
        if (note != null)
        {
            log?.Invoke(note);
        }

        // trust.Validate signals acceptance by returning null.
        return status == null;
    }

    /// <summary>Off-base validation: the official validation applies, only the offline revocation server is put aside; no log of an innocuous conclusion.</summary>
    public static bool ValidateStrict(X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors, System.Action<string> log)
    {
        if (certificate != null && PinnedServerTrust.IsAuthority(certificate))
        {
            log?.Invoke("server certificate refused: it is a certification authority");
            return false;
        }

        if (errors == SslPolicyErrors.None)
        {
            return true;
        }

        if (certificate != null && PinnedServerTrust.IsOnlyOfflineRevocation(chain, errors))
        {
            log?.Invoke("server certificate accepted; revocation server unreachable (accepted without revocation check)");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handler of the account transport: server validation, redirects and cookies refused,
    /// optional client certificate.
    /// </summary>
    public static HttpClientHandler CreateBaseHostHandler(System.Uri baseAddress, PinnedServerTrust trust, X509Certificate2 clientCertificate, System.Action<string> log)
    {
        if (baseAddress == null || trust == null)
        {
            throw new System.ArgumentNullException(baseAddress == null ? nameof(baseAddress) : nameof(trust));
        }

        var handler = CreateBareHandler();
        if (clientCertificate != null)
        {
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            handler.ClientCertificates.Add(clientCertificate);
        }

        // The request URI is passed so the callback can tell base-host traffic from other hosts.
        handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => ValidateServer(trust, baseAddress, request?.RequestUri, certificate, chain, errors, log);
        return handler;
    }

    /// <summary>
    /// Handler with strict server validation (official validation, refusal of any certification authority,
    /// revocation lookup), redirects and cookies refused, without client certificate.
    /// </summary>
    public static HttpClientHandler CreateHandler(System.Action<string> log = null)
    {
        var handler = CreateBareHandler();
        handler.ServerCertificateCustomValidationCallback = (_, certificate, chain, errors) => ValidateStrict(certificate, chain, errors, log);
        return handler;
    }

    private static HttpClientHandler CreateBareHandler()
    {
        return new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseProxy = true,
            UseCookies = false,
            UseDefaultCredentials = false,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            AutomaticDecompression = DecompressionMethods.None,
            CheckCertificateRevocationList = true,
        };
    }
}
