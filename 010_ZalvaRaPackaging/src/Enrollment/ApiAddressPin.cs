namespace ZalvaRa.Packaging.Enrollment;

/// <summary>
/// Decide whether an API address obtained at execution may replace the one
/// selected when the package was signed.
/// </summary>
/// <remarks>
/// Pure, testable and platform-free. The routes base compared is the one the
/// client derived from the address given by the configuration
/// (<see cref="EnrollmentConfiguration.RoutesBase"/>), whether or not the file
/// named that base explicitly: the contract never makes an explicit
/// <c>…/v1/vpn/</c> mandatory.
/// </remarks>
public static class ApiAddressPin
{
    /// <summary>TCP port the pinned HTTPS base must use.</summary>
    public const int Port = 443;

    /// <summary>
    /// Whether <paramref name="routesBase"/> may replace the pinned address.
    /// </summary>
    /// <param name="routesBase">Routes base selected for this execution.</param>
    /// <param name="pinnedRoutesBase">Routes base grouped in the signed configuration.</param>
    /// <returns><see langword="true"/> when host and path match on both sides.</returns>
    /// <remarks>
    /// <para>
    /// Both sides are checked with the same rule: an absolute HTTPS address
    /// whose port is <see cref="Port"/>, free of user info, query and
    /// fragment.
    /// </para>
    ///
    /// <para>
    /// Host comparison is case-insensitive; path comparison stays ordinal with
    /// a trailing slash ignored, the form of an address being case-sensitive.
    /// </para>
    /// </remarks>
    public static bool Matches(Uri routesBase, Uri pinnedRoutesBase)
    {
        // Both sides pass the same pinnability check, so a pinned base that is not itself HTTPS on
        // port 443 refuses every address instead of matching a lax one.
        return IsPinnable(routesBase)
            && IsPinnable(pinnedRoutesBase)
            && string.Equals(routesBase.Host, pinnedRoutesBase.Host, StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                routesBase.AbsolutePath.TrimEnd('/'),
                pinnedRoutesBase.AbsolutePath.TrimEnd('/'),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// API root shown to the human: the pinned address without its trailing
    /// <c>v1/vpn/</c> segment.
    /// </summary>
    /// <remarks>
    /// Returns <see cref="string.Empty"/> when <paramref name="pinnedRoutesBase"/>
    /// is not pinnable — the caller never displays a root it would not use.
    /// </remarks>
    public static string ApiRootOf(Uri pinnedRoutesBase)
    {
        // An unpinnable base yields an empty root rather than an exception, so the caller has one
        // value to test before display.
        if (!IsPinnable(pinnedRoutesBase))
        {
            return string.Empty;
        }

        string path = pinnedRoutesBase.AbsolutePath;
        const string route = "/v1/vpn/";
        // Slicing off route.Length - 1 keeps the leading slash: "/api/v1/vpn/" becomes "/api/",
        // and a base without the route is shown unchanged.
        string apiPath = path.EndsWith(route, StringComparison.Ordinal)
            ? path[..^(route.Length - 1)]
            : path;
        return new Uri(pinnedRoutesBase, apiPath).AbsoluteUri;
    }

    private static bool IsPinnable(Uri? address)
    {
        // Port is compared after parsing, so an explicit ":443" and an implicit HTTPS port both
        // pass, while any other port fails.
        return address is not null
            && address.IsAbsoluteUri
            && string.Equals(address.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            && address.Port == Port
            && address.Host.Length > 0
            && address.UserInfo.Length == 0
            && address.Query.Length == 0
            && address.Fragment.Length == 0;
    }
}
