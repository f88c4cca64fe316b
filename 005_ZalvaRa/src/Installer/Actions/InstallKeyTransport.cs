using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace ZalvaRa.Installer.Actions;

// Building and validation of the channel of the installation key: the server certificate is
// checked with a trust policy towards the base host, and a client certificate may take part in
// the TLS handshake.
public static class InstallKeyTransport
{
	// Assembly metadata with what the build expects of the installation key.
	public const string BaseUrlMetadata = "ZalvaRa.InstallKeyBaseUrl";
	public const string EditionMetadata = "ZalvaRa.EditionId";

	// Identifier of the edition of this build, or null when absent or wrong. A package of an
	// edition does not open under the salt of another one.
	public static string Edition (Assembly assembly)
	{
		if (assembly == null) throw new ArgumentNullException(nameof(assembly));
		// The first valid edition value wins; values that fail IsEdition are skipped, not
		// rejected.
		foreach (AssemblyMetadataAttribute metadata in assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
			if (metadata.Key == EditionMetadata && InstallKeyCrypto.IsEdition(metadata.Value))
				return metadata.Value;
		return null;
	}

	// The base address set in the build, or null when absent or wrong (see
	// InstallKeyFetcher.IsBaseAddress).
	public static Uri BaseAddress (Assembly assembly)
	{
		if (assembly == null) throw new ArgumentNullException(nameof(assembly));
		foreach (AssemblyMetadataAttribute metadata in assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
		{
			if (metadata.Key != BaseUrlMetadata) continue;
			Uri candidate;
			// Invalid values are skipped, so a later valid entry can still provide the base.
			if (Uri.TryCreate(metadata.Value, UriKind.Absolute, out candidate) && InstallKeyFetcher.IsBaseAddress(candidate))
				return candidate;
		}
		return null;
	}

	// Verdict on the server certificate of a request towards the base of an installation-key
	// build. A certification authority is refused as server certificate. Outside the base host
	// only the strict validation applies. Towards the base host, a chain without error, or whose
	// only error is an unreachable revocation server, is accepted; any other error goes through
	// the trust policy. log receives the line for the product journal; it may be null.
	public static bool ValidateServer (PinnedServerTrust trust, Uri baseAddress, Uri requestAddress, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors, Action<string> log)
	{
		if (trust == null || baseAddress == null)
			throw new ArgumentNullException(trust == null ? "trust" : "baseAddress");

		// Certification authorities are not service certificates, whatever the address of the
		// request.
		if (certificate != null && PinnedServerTrust.IsAuthority(certificate))
		{
			if (log != null) log("server certificate refused: it is a certification authority");
			return false;
		}
		// Outside the base host no trust policy applies.
		if (!ConfigDownloader.IsBaseHost(requestAddress, baseAddress))
			return ValidateStrict(certificate, chain, errors, log);

		// Errors are tolerated without the trust policy only when revocation could not be reached.
		if (errors == SslPolicyErrors.None || PinnedServerTrust.IsOnlyOfflineRevocation(chain, errors))
		{
			if (errors != SslPolicyErrors.None && log != null)
				log("server certificate accepted by Windows; revocation server unreachable (accepted without revocation check)");
			return true;
		}
		// Anything else passes through the trust policy.
		string ok = trust.Validate(certificate, chain, errors, out string detail);
		if (detail != null && log != null) log(detail);
		// The policy accepts when it returns null; any returned text is a refusal.
		return ok == null;
	}

	// Validation without trust policy: a certification authority is refused; a chain without
	// error, or whose only error is an unreachable revocation server, is accepted.
	public static bool ValidateStrict (X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors, Action<string> log)
	{
		if (certificate != null && PinnedServerTrust.IsAuthority(certificate))
		{
			if (log != null) log("server certificate refused: it is a certification authority");
			return false;
		}
		if (errors == SslPolicyErrors.None) return true;
		if (certificate != null && PinnedServerTrust.IsOnlyOfflineRevocation(chain, errors))
		{
			if (log != null) log("server certificate accepted; revocation server unreachable (accepted without revocation check)");
			return true;
		}
		return false;
	}

	// Handler of the requests towards the base of an installation-key build: trust policy of
	// ValidateServer, optional client certificate in the TLS handshake, no automatic redirect
	// or decompression.
	public static HttpClientHandler CreateBaseHostHandler (Uri baseAddress, PinnedServerTrust trust, X509Certificate2 clientCertificate, Action<string> log)
	{
		if (baseAddress == null || trust == null)
			throw new ArgumentNullException(baseAddress == null ? "baseAddress" : "trust");
		HttpClientHandler handler = CreateBareHandler();
		if (clientCertificate != null)
		{
			// Manual mode is needed for the handler to send the certificates listed here.
			handler.ClientCertificateOptions = ClientCertificateOption.Manual;
			handler.ClientCertificates.Add(clientCertificate);
		}
		handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors)
			=> ValidateServer(trust, baseAddress, request?.RequestUri, certificate, chain, errors, log);
		return handler;
	}

	// Strict handler (no trust policy).
	public static HttpClientHandler CreateHandler (Action<string> log = null)
	{
		HttpClientHandler handler = CreateBareHandler();
		handler.ServerCertificateCustomValidationCallback = (_, certificate, chain, errors) => ValidateStrict(certificate, chain, errors, log);
		return handler;
	}

	private static HttpClientHandler CreateBareHandler ()
	{
		return new HttpClientHandler
		{
			AllowAutoRedirect = false,
			UseProxy = true,
			UseCookies = false,
			UseDefaultCredentials = false,
			DefaultProxyCredentials = CredentialCache.DefaultCredentials,
			AutomaticDecompression = DecompressionMethods.None,
			CheckCertificateRevocationList = true
		};
	}
}
