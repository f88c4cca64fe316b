using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using ZalvaRa.Core.Deployment;

namespace ZalvaRa.Installer.Actions;

// Download of a configuration file by address. Requests to the base host go through its own
// handler (trust policy, client certificate); the redirects are followed by hand, each one https,
// and outside the base host only towards public addresses. The content is capped and must be of
// the kind expected.
public sealed class ConfigDownloader
{
	// Statuses of a download.
	public const string StatusOk = "url_ok";
	public const string StatusHttp = "url_http_status";
	public const string StatusNotPackage = "url_not_package";
	public const string StatusNetwork = "url_network";
	public const string StatusTimeout = "url_timeout";
	public const string StatusTooLarge = "url_too_large";
	public const string StatusRedirectRefused = "url_redirect_refused";

	public const int MaxLength = 1048576;
	public const int MaxRedirects = 5;
	public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

	private readonly HttpMessageHandler _handler;
	private readonly HttpMessageHandler _baseHostHandler;
	private readonly Uri? _baseAddress;
	private readonly Func<string, IPAddress[]> _resolve;
	private readonly TimeSpan _timeout;

	// The handlers stay the caller's: they are not disposed here.
	public ConfigDownloader (HttpMessageHandler handler, HttpMessageHandler? baseHostHandler, Uri? baseAddress, Func<string, IPAddress[]> resolve, TimeSpan timeout)
	{
		_handler = handler ?? throw new ArgumentNullException(nameof(handler));
		_baseHostHandler = baseHostHandler ?? handler;
		_baseAddress = baseAddress;
		_resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
		_timeout = timeout;
	}

	// Same host and port as the base address, over https.
	public static bool IsBaseHost (Uri? requestAddress, Uri? baseAddress)
	{
		return requestAddress != null && baseAddress != null && requestAddress.IsAbsoluteUri
			&& requestAddress.Scheme == "https"
			&& string.Equals(requestAddress.IdnHost, baseAddress.IdnHost, StringComparison.OrdinalIgnoreCase)
			&& requestAddress.Port == baseAddress.Port;
	}

	// Downloads the file; the content is returned only when ConfigInspector classifies it as
	// expectedKind.
	public async Task<ConfigDownload> DownloadAsync (Uri address, string expectedKind, CancellationToken cancellationToken)
	{
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(_timeout);
		try
		{
			for (int hop = 0; ; hop++)
			{
				bool baseHost = _baseAddress != null && IsBaseHost(address, _baseAddress);
				if (address.Scheme != "https" || address.UserInfo.Length > 0 || !baseHost && !IsPublicHost(address.IdnHost))
					return new ConfigDownload(StatusRedirectRefused, "the address is not https or leads to a local network", 0, null);

				using HttpClient client = new HttpClient(baseHost ? _baseHostHandler : _handler, false) { Timeout = Timeout.InfiniteTimeSpan };
				using HttpResponseMessage response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
				int status = (int)response.StatusCode;
				if (status is 301 or 302 or 303 or 307 or 308)
				{
					if (hop >= MaxRedirects || response.Headers.Location == null)
						return new ConfigDownload(StatusRedirectRefused, "too many redirects, or a redirect without an address", status, null);
					address = new Uri(address, response.Headers.Location);
					continue;
				}
				if (status != 200)
					return new ConfigDownload(StatusHttp, "HTTP " + status.ToString(System.Globalization.CultureInfo.InvariantCulture), status, null);
				if (response.Content.Headers.ContentLength > MaxLength)
					return new ConfigDownload(StatusTooLarge, "the file is larger than " + MaxLength + " bytes", status, null);

				await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
				byte[] buffer = new byte[MaxLength + 1];
				int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, timeout.Token).ConfigureAwait(false);
				if (read > MaxLength)
					return new ConfigDownload(StatusTooLarge, "the file is larger than " + MaxLength + " bytes", status, null);
				byte[] content = buffer[..read];
				if (ConfigInspector.Classify(content) != expectedKind)
					return new ConfigDownload(StatusNotPackage, "the file is not a " + expectedKind, status, null);
				return new ConfigDownload(StatusOk, read.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bytes", status, content);
			}
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			return new ConfigDownload(StatusTimeout, "no answer within " + _timeout.TotalSeconds + " s", 0, null);
		}
		catch (Exception exception) when (exception is HttpRequestException or IOException or SocketException)
		{
			return new ConfigDownload(StatusNetwork, exception.GetType().Name, 0, null);
		}
	}

	// Outside the base host, every address of the host must be public.
	private bool IsPublicHost (string host)
	{
		IPAddress[] addresses = IPAddress.TryParse(host, out IPAddress? literal) ? new[] { literal } : _resolve(host);
		return addresses.Length > 0 && addresses.All(ConfigUrl.IsPublicAddress);
	}
}

// Result of a download: Content only when Succeeded.
public sealed class ConfigDownload
{
	public ConfigDownload (string status, string detail, int httpStatus, byte[]? content)
	{
		Status = status ?? throw new ArgumentNullException(nameof(status));
		Detail = detail ?? string.Empty;
		HttpStatus = httpStatus;
		Content = content;
	}

	public string Status { get; }
	public string Detail { get; }
	public int HttpStatus { get; }
	public byte[]? Content { get; }
	public bool Succeeded => Status == ConfigDownloader.StatusOk && Content != null;
}

// Kind of a configuration file, by its structure only (see ConfContentDetector): "package",
// "install_key_package", "signed_token", "unsupported_token", "text", or "binary" for what is not
// UTF-8 text.
public static class ConfigInspector
{
	public static string Classify (byte[] content)
	{
		if (content == null) throw new ArgumentNullException(nameof(content));
		try
		{
			return ConfContentDetector.Detect(new UTF8Encoding(false, true).GetString(content));
		}
		catch (DecoderFallbackException)
		{
			return "binary";
		}
	}
}

// Addresses a download may reach outside the base host.
public static class ConfigUrl
{
	// A public unicast address: not loopback, private, link-local, shared (100.64/10), unique
	// local, multicast, or unspecified.
	public static bool IsPublicAddress (IPAddress address)
	{
		if (address == null) throw new ArgumentNullException(nameof(address));
		if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
		if (IPAddress.IsLoopback(address)) return false;
		byte[] b = address.GetAddressBytes();
		if (address.AddressFamily == AddressFamily.InterNetwork)
			return !(b[0] == 0 || b[0] == 10 || b[0] >= 224
				|| b[0] == 100 && (b[1] & 0xC0) == 64
				|| b[0] == 169 && b[1] == 254
				|| b[0] == 172 && (b[1] & 0xF0) == 16
				|| b[0] == 192 && b[1] == 168);
		return !(address.Equals(IPAddress.IPv6Any) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal
			|| address.IsIPv6Multicast || (b[0] & 0xFE) == 0xFC);
	}
}
