/*
 * Retrieves an installation key file and reports each outcome as an InstallKeyFetch. FetchAsync
 * parses the typed key, checks the build's base address and edition, and derives the locator. It
 * then downloads p/<locator>.conf under the base through the supplied ConfigDownloader and opens
 * the result with InstallKeyCrypto.Open and the given decrypt function. Downloader and Open
 * results are mapped onto the fetcher's status strings. Package bytes are returned only when the
 * open succeeds and ConfigInspector classifies the content as a package, and the parsed key bytes
 * are cleared on every path after parsing.
 */
namespace ZalvaRa.Installer.Actions;

using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Outcome of the installation key retrieval.</summary>
public sealed class InstallKeyFetch
{
    /// <summary>
    /// Status is mandatory, while a null detail or log address becomes an empty string. FetchAsync
    /// builds every failure with a null package.
    /// </summary>
    public InstallKeyFetch(string status, string detail, string logAddress, int httpStatus, byte[] package)
    {
        Status = status ?? throw new System.ArgumentNullException(nameof(status));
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
    /// Both conditions are required, because the status alone does not guarantee content.
    /// </summary>
    public bool Succeeded => Status == InstallKeyFetcher.StatusPackage && Package != null;
}

/// <summary>
/// Retrieval of the key file: the website learns only the locator, over HTTPS; the log address masks it.
/// </summary>
public static class InstallKeyFetcher
{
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

    /// <summary>Address of the key file of a base and of a locator: p/ subdirectory, suffix .conf.</summary>
    public static System.Uri AddressOf(System.Uri baseAddress, string locator)
    {
        if (baseAddress == null || locator == null)
        {
            throw new System.ArgumentNullException(baseAddress == null ? nameof(baseAddress) : nameof(locator));
        }

        return new System.Uri(baseAddress, "p/" + locator + ".conf");
    }

    /// <summary>
    /// Accepts only an absolute https address with a host, no user info, query or fragment, and a
    /// path ending in '/'.
    /// </summary>
    public static bool IsBaseAddress(System.Uri baseAddress) =>
        baseAddress != null
        && baseAddress.IsAbsoluteUri
        && baseAddress.Scheme == "https"
        && baseAddress.Host.Length > 0
        && baseAddress.UserInfo.Length == 0
        && baseAddress.Query.Length == 0
        && baseAddress.Fragment.Length == 0
        && baseAddress.AbsolutePath.EndsWith("/", System.StringComparison.Ordinal);

    /// <summary>Downloads the key file of the installation key and opens it into a deployment package.</summary>
    public static async Task<InstallKeyFetch> FetchAsync(ConfigDownloader downloader, System.Uri baseAddress, string edition, string keyText, System.Func<byte[], byte[], byte[], byte[], byte[], byte[]> decrypt, CancellationToken cancellationToken)
    {
        if (downloader == null || decrypt == null)
        {
            throw new System.ArgumentNullException(downloader == null ? nameof(downloader) : nameof(decrypt));
        }

        var key = InstallKeyCrypto.TryParse(keyText);
        if (key == null)
        {
            // Inspect runs again to tell a key of another product from a malformed one. Neither
            // case reaches the network.
            return InstallKeyCrypto.Inspect(keyText) == InstallKeyCrypto.KeyWrongProduct
                ? new InstallKeyFetch(StatusWrongProduct, "the check of the installation key fails: typing error or key of another product", string.Empty, 0, null)
                : new InstallKeyFetch(StatusInvalid, "the installation key is not 25 characters of the alphabet", string.Empty, 0, null);
        }

        try
        {
            // This check comes after the key check, so a mistyped key is reported as such even on
            // a build without base or edition.
            if (!IsBaseAddress(baseAddress) || !InstallKeyCrypto.IsEdition(edition))
            {
                return new InstallKeyFetch(StatusNoBase, "this build has no https base address or no edition identifier for installation keys", string.Empty, 0, null);
            }

            var locator = InstallKeyCrypto.Locator(key, edition);
            var address = AddressOf(baseAddress, locator);
            // Only the first 8 of the 32 locator characters appear, followed by "....conf". The
            // port is shown only when it is not the default for the scheme.
            var logAddress = "https://" + address.IdnHost + (address.IsDefaultPort ? string.Empty : ":" + address.Port.ToString()) + baseAddress.AbsolutePath + "p/" + locator[..8] + "....conf";

            var result = await downloader.DownloadAsync(address, "install_key_package", cancellationToken).ConfigureAwait(false);
            if (!result.Succeeded)
            {
                var status = result.Status;
                // 404 or 410 map to not found; 400, 401, 403, 495 or 496 to forbidden;
                // "url_not_package" to not a package. Any other downloader status passes through
                // unchanged.
                if (status == "url_http_status" && (result.HttpStatus == 404 || result.HttpStatus == 410))
                {
                    status = StatusNotFound;
                }
                else if (status == "url_http_status" && (result.HttpStatus == 400 || result.HttpStatus == 401 || result.HttpStatus == 403 || result.HttpStatus == 495 || result.HttpStatus == 496))
                {
                    status = StatusForbidden;
                }
                else if (status == "url_not_package")
                {
                    status = StatusNotPackage;
                }

                return new InstallKeyFetch(status, result.Detail, logAddress, result.HttpStatus, null);
            }

            var opened = InstallKeyCrypto.Open(result.Content, key, edition, decrypt, out var package);
            // A null from the decrypt function means the key does not open this file, or the file
            // was altered.
            if (opened == InstallKeyCrypto.OpenWrongKey)
            {
                return new InstallKeyFetch(StatusIncorrect, "the installation key does not open the downloaded file (wrong key or altered file)", logAddress, result.HttpStatus, null);
            }

            // An invalid envelope, a missing package or content not classified as "package" all
            // report not a package. Any opened bytes are cleared first.
            if (opened != InstallKeyCrypto.OpenSucceeded || package == null || ConfigInspector.Classify(package) != "package")
            {
                if (package != null)
                {
                    System.Array.Clear(package, 0, package.Length);
                }

                return new InstallKeyFetch(StatusNotPackage, "the downloaded file does not hold a deployment package", logAddress, result.HttpStatus, null);
            }

            return new InstallKeyFetch(StatusPackage, package.Length.ToString() + " bytes after the removal of the outer layer", logAddress, result.HttpStatus, package);
        }
        finally
        {
            // Clearing in finally wipes the key bytes on every return and on any exception after
            // parsing.
            System.Array.Clear(key, 0, key.Length);
        }
    }
}
