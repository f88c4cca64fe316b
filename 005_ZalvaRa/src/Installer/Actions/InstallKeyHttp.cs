using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalvaRa.Service.Security;
using ZalvaRa.Service.Updates;

namespace ZalvaRa.Installer.Actions;

/// <summary>The HTTP transport of the installation key. The redirects are followed by hand through
/// <see cref="ConfigDownloader"/>, certificates are checked strictly, and connections to non-public
/// addresses are refused.</summary>
/// <remarks>O transporte HTTP da chave de instalacao: os redirecionamentos sao seguidos a mao pelo
/// <see cref="ConfigDownloader"/>, os certificados sao verificados de forma estrita, e as ligacoes a
/// enderecos nao publicos sao recusadas.</remarks>
public static class InstallKeyHttp
{
    /// <summary>Fetches and decodes the installation key. 
    /// Transfere e descodifica a chave de instalacao.</summary>
    public static async Task<InstallKeyFetch> FetchAsync(Assembly assembly, string? canonicalKey, Action<string>? log, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(assembly, nameof(assembly));
        var baseAddress = InstallKeyTransport.BaseAddress(assembly);
        using var redirectHandler = CreateRedirectHandler();
        X509Certificate2? certificate = null;
        HttpClientHandler? baseHostHandler = null;
        try
        {
            if (baseAddress != null)
            {
                try
                {
                    certificate = InstallClientCertificate.Load(assembly);
                }
                catch (CryptographicException)
                {
                    log?.Invoke("the client certificate of this build cannot be loaded: downloading without it");
                }
                baseHostHandler = InstallKeyTransport.CreateBaseHostHandler(baseAddress, PinnedServerTrust.Load(assembly), certificate, log);
            }
            return await InstallKeyFetcher.FetchAsync(
                    new ConfigDownloader(redirectHandler, baseHostHandler, baseAddress, Dns.GetHostAddresses, ConfigDownloader.DefaultTimeout),
                    baseAddress,
                    InstallKeyTransport.Edition(assembly),
                    canonicalKey,
                    InstallKeyCrypto.NativeGcmDecrypt,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The handler is disposed before the certificate is released, so no connection can
            // still be using the client certificate.
            baseHostHandler?.Dispose();
            InstallClientCertificate.Release(certificate);
        }
    }

    /// <summary>The document handler: the redirects are not followed automatically (the transport
    /// follows each of them by hand), certificates are checked strictly, and the connections to
    /// non-public addresses are refused where they are established. The proxy is the system default.</summary>
    /// <remarks>O controlador do documento: os redirecionamentos nao sao seguidos automaticamente (o
    /// transporte segue cada um a mao), os certificados sao verificados de forma estrita, e as
    /// ligacoes a enderecos nao publicos recusam-se onde sao estabelecidas. O proxy e' o por omissao
    /// do sistema.</remarks>
    public static SocketsHttpHandler CreateRedirectHandler()
    {
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            // Default proxy with the credentials of the logged-in user (Kerberos/NTLM).
            // Proxy por omissao com as credenciais do utilizador ligado (Kerberos/NTLM).
            UseProxy = true,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            // The revocation is checked online.
            // A revogacao e' verificada online.
            SslOptions = new SslClientAuthenticationOptions
            {
                CertificateRevocationCheckMode = X509RevocationMode.Online,
                RemoteCertificateValidationCallback = (_, certificate, chain, errors) =>
                    InstallKeyTransport.ValidateStrict(certificate as X509Certificate2, chain, errors, null)
            },
            ConnectCallback = ConnectPublicAsync
        };
    }

    /// <summary>Establishes the connection; when the host is the one of the request, only to a public
    /// address (a proxy is connected as resolved).
    /// Estabelece a ligacao; quando o anfitriao e' o do pedido, so a um endereco publico (um proxy e'
    /// ligado tal como resolvido).</summary>
    public static async ValueTask<System.IO.Stream> ConnectPublicAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context, nameof(context));
        var host = context.DnsEndPoint.Host;
        // A connection is direct when the endpoint host equals the request's IDN host; through a
        // proxy the endpoint is the proxy, whose address may be private.
        var direct = string.Equals(host, context.InitialRequestMessage.RequestUri?.IdnHost, StringComparison.OrdinalIgnoreCase);
        IPAddress[] resolved;
        // An IP literal is checked as it is, without a DNS lookup.
        if (IPAddress.TryParse(host, out var literal))
        {
            resolved = new[] { literal };
        }
        else
        {
            resolved = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        }
        // For a direct connection, private addresses are removed before connecting, so the check
        // applies to the address actually dialled and not just to an earlier DNS answer.
        var address = direct
            ? resolved.Where(ConfigUrl.IsPublicAddress).ToArray()
            : resolved;
        if (address.Length == 0)
        {
            throw new HttpRequestException("The redirect leads to an address of a local network.");
        }
        var socket = new Socket(System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // ConnectAsync with several addresses tries them in turn, so any public address of the
            // host may be used.
            await socket.ConnectAsync(address, context.DnsEndPoint.Port, cancellationToken).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
