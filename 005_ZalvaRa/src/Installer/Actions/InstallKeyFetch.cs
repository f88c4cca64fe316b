namespace ZalvaRa.Installer.Actions;

// Product end of the install key. From an installation key and the base address, downloads the
// protected file, opens it, and confirms that its content is indeed a deployment package before
// using it: that is, that the key was the right one for this product.
public static class InstallKeyFetcher
{
	// Product states.
	public const string StatusInvalid = "key_invalid";
	public const string StatusWrongProduct = "key_wrong_product";
	public const string StatusPackage = "key_package";
	public const string StatusNotFound = "key_not_found";
	public const string StatusForbidden = "key_forbidden";
	public const string StatusIncorrect = "key_incorrect";
	public const string StatusNotPackage = "key_not_package";
	public const string StatusConflict = "key_conflict";
	public const string StatusFileUnreadable = "key_file_unreadable";
	public const string StatusNoBase = "key_no_base";
	public const string StatusStageFailed = "key_stage_failed";

	public const int MaxKeyFileLength = 1024;

	// Address of the protected file: base/p/<locator>.conf with the base ending in '/' (the
	// relative resolution of RFC 3986 replaces the last segment otherwise).
	public static Uri AddressOf (Uri baseAddress, string locator)
	{
		if (baseAddress == null || locator == null)
			throw new ArgumentNullException(baseAddress == null ? "baseAddress" : "locator");
		return new Uri(baseAddress, "p/" + locator + ".conf");
	}

	// A base address: https, host, without userinfo, without query or fragment, absolute path
	// ending in '/'.
	public static bool IsBaseAddress (Uri baseAddress)
	{
		return baseAddress != null && baseAddress.IsAbsoluteUri
			&& baseAddress.Scheme == "https"
			&& baseAddress.Host.Length > 0
			&& baseAddress.UserInfo.Length == 0
			&& baseAddress.Query.Length == 0
			&& baseAddress.Fragment.Length == 0
			&& baseAddress.AbsolutePath.EndsWith("/", StringComparison.Ordinal);
	}

	// Download, opening and classification of the package. No downloaded content is returned
	// before it has been opened with the key and recognised as a package.
	public static async Task<InstallKeyFetch> FetchAsync (ConfigDownloader downloader, Uri baseAddress, string edition, string keyText, Func<byte[], byte[], byte[], byte[], byte[], byte[]> decrypt, CancellationToken cancellationToken)
	{
		if (downloader == null || decrypt == null)
			throw new ArgumentNullException(downloader == null ? "downloader" : "decrypt");

		byte[] key = InstallKeyCrypto.TryParse(keyText);
		if (key == null)
		{
			// The key is parsed again only to choose the message, since TryParse returns null for
			// both kinds of rejection.
			return InstallKeyCrypto.Inspect(keyText) == InstallKeyCrypto.KeyWrongProduct
				? new InstallKeyFetch(StatusWrongProduct, "the check of the installation key fails: typing error or key of another product", string.Empty, 0, null)
				: new InstallKeyFetch(StatusInvalid, "the installation key is not 25 characters of the alphabet", string.Empty, 0, null);
		}
		try
		{
			// The key is wiped in finally on this return as well, because this check sits inside
			// the try.
			if (!IsBaseAddress(baseAddress) || !InstallKeyCrypto.IsEdition(edition))
				return new InstallKeyFetch(StatusNoBase, "this build has no https base address or no edition identifier for installation keys", string.Empty, 0, null);

			string locator = InstallKeyCrypto.Locator(key, edition);
			Uri address = AddressOf(baseAddress, locator);
			// Only the first 8 of the 32 locator characters go into logs, so a journal does not
			// reveal the full file name.
			string shown = locator.Substring(0, 8);
			// The log address is built from the host, port and base path, not from the address
			// itself, so that the full locator never appears.
			string logAddress = "https://" + address.IdnHost + (address.IsDefaultPort ? string.Empty : ":" + address.Port.ToString())
				+ baseAddress.AbsolutePath + "p/" + shown + "....conf";

			ConfigDownload download = await downloader.DownloadAsync(address, "install_key_package", cancellationToken).ConfigureAwait(false);
			// HTTP 404 and 410 mean the file is missing; 400, 401, 403, 495 and 496 mean the access
			// is refused.
			if (!download.Succeeded)
			{
				string status = download.Status;
				// The other download failures are passed through with the downloader's own status
				// and detail.
				if (status == "url_http_status" && (download.HttpStatus == 404 || download.HttpStatus == 410))
					status = StatusNotFound;
				if (status == "url_http_status" && (download.HttpStatus == 400 || download.HttpStatus == 401 || download.HttpStatus == 403 || download.HttpStatus == 495 || download.HttpStatus == 496))
					status = StatusForbidden;
				if (status == "url_not_package")
					status = StatusNotPackage;
				return new InstallKeyFetch(status, download.Detail, logAddress, download.HttpStatus, null);
			}

			byte[] package;
			string opened = InstallKeyCrypto.Open(download.Content, key, edition, decrypt, out package);
			// A file that is an envelope but fails the GCM tag is the only case reported as a
			// wrong key.
			if (opened == InstallKeyCrypto.OpenWrongKey)
				return new InstallKeyFetch(StatusIncorrect, "the installation key does not open the downloaded file (wrong key or altered file)", logAddress, download.HttpStatus, null);
			// A file that is not an envelope, or whose content is not a deployment package, is
			// rejected.
			if (opened != InstallKeyCrypto.OpenSucceeded || package == null
				|| ConfigInspector.Classify(package) != "package")
			{
				// A decrypted content that is not a package is wiped before it is refused, so it
				// does not stay in memory.
				if (package != null) Array.Clear(package, 0, package.Length);
				return new InstallKeyFetch(StatusNotPackage, "the downloaded file does not hold a deployment package", logAddress, download.HttpStatus, null);
			}

			// On success the package buffer belongs to the caller through InstallKeyFetch.Package;
			// it is not wiped here.
			return new InstallKeyFetch(StatusPackage, package.Length.ToString() + " bytes after the removal of the outer layer", logAddress, download.HttpStatus, package);
		}
		finally
		{
			// The normalised key bytes are wiped on every path after TryParse, including on
			// exceptions thrown by the download.
			Array.Clear(key, 0, key.Length);
		}
	}
}

// Result of the download with the installation key. LogAddress is the full address with the
// locator truncated at eight characters.
public sealed class InstallKeyFetch
{
	public InstallKeyFetch (string status, string detail, string logAddress, int httpStatus, byte[] package)
	{
		Status = status ?? throw new ArgumentNullException(nameof(status));
		Detail = detail ?? string.Empty;
		LogAddress = logAddress ?? string.Empty;
		HttpStatus = httpStatus;
		Package = package;
	}

	public string Status { get; }
	public string Detail { get; }
	public string LogAddress { get; }
	public int HttpStatus { get; }
	public byte[] Package { get; }
	/// <summary>
	/// Both the status and a non-null package are required, so a result with Status set to
	/// key_package but no content is not a success.
	/// </summary>
	public bool Succeeded => Status == InstallKeyFetcher.StatusPackage && Package != null;
}
