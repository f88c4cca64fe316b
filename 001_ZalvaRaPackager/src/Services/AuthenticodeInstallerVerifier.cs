using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Platform.Windows.Updates;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// The Packager's <see cref="IInstallerVerifier"/> (releases.md Phase 3b): runs the SAME
/// publisher-pinned Authenticode chain validation
/// <see cref="WindowsAuthenticodeVerifier"/> the tray uses, opened on the verified handle from
/// <see cref="UpdatePackageStore"/> (the Phase 3a hardening), and maps its outcome to the
/// Packaging verification. Invalid / unsigned / wrong-publisher / untrusted packages are all
/// Invalid (nothing stamped, AA-R32); revocation unknown (server unreachable) stays trusted
/// with the soft warning logged.
/// </summary>
internal sealed partial class AuthenticodeInstallerVerifier : IInstallerVerifier
{
    private readonly IAuthenticodeVerifier _verifier;
    private readonly ILogger _logger;

    public AuthenticodeInstallerVerifier(IAuthenticodeVerifier verifier, ILogger logger)
    {
        this._verifier = verifier;
        this._logger = logger;
    }

    /// <summary>
    /// Convenience: a <see cref="WindowsAuthenticodeVerifier"/> over <paramref name="trust"/>,
    /// opening the chain on the package's Phase 3a-verified handle.
    /// </summary>
    public AuthenticodeInstallerVerifier(CodeSigningTrust trust, ILogger logger)
        : this(new WindowsAuthenticodeVerifier(trust, false, TimeProvider.System), logger)
    {
    }

    /// <summary>
    /// Opens the file through UpdatePackageStore and verifies that handle, so the checked bytes are
    /// the ones that were opened. I/O and access failures count as invalid and are not logged.
    /// </summary>
    public InstallerVerification Verify(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        AuthenticodeResult result;
        try
        {
            using OpenedPackage package = UpdatePackageStore.OpenReadOnly(path);
            // The handle is used inside the using block, before the package is disposed.
            result = this._verifier.Verify(package.Path, package.Handle);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be opened returns invalid with no signer and is never reported as
            // trusted.
            return new InstallerVerification("invalid", null);
        }

        // A trusted result with unknown revocation is still accepted, but a warning is written so
        // the soft pass shows in the log.
        if (result.IsTrusted && result.RevocationUnknown)
        {
            RevocationUnknown(this._logger, Path.GetFileName(path));
        }
        else if (!result.IsTrusted)
        {
            // Only the file name is logged, not the full path; a missing detail is logged as "-".
            Refused(this._logger, Path.GetFileName(path), result.Failure, result.Detail ?? "-");
        }

        return ToVerification(result);
    }

    // Same story as the tray verifier and the Phase 3a hardening: revocation unknown (server
    // unreachable) stays trusted, soft by design, but must be visible.
    [LoggerMessage(EventId = 2791, Level = LogLevel.Warning, Message = "Installer {FileName} accepted without revocation status (revocation server unreachable).")]
    private static partial void RevocationUnknown(ILogger logger, string fileName);

    [LoggerMessage(EventId = 2792, Level = LogLevel.Warning, Message = "Installer {FileName} refused: {Failure} ({Detail}).")]
    private static partial void Refused(ILogger logger, string fileName, AuthenticodeFailure failure, string detail);

    /// <summary>
    /// The mapping under test (releases.md 3b): every failure is Invalid except NotSigned
    /// (the documented unsigned escape hatch) and WrongPublisher (its own status).
    /// </summary>
    internal static InstallerVerification ToVerification(AuthenticodeResult result)
    {
        // The status strings are the contract with Packaging. Only None gives "trusted". NotSigned
        // gives no signer. WrongPublisher and any other failure keep the signer found, so a
        // refusal can still show who signed the file.
        return result.Failure switch
        {
            AuthenticodeFailure.None => new InstallerVerification("trusted", result.Signer),
            AuthenticodeFailure.NotSigned => new InstallerVerification("not_signed", null),
            AuthenticodeFailure.WrongPublisher => new InstallerVerification("wrong_publisher", result.Signer),
            _ => new InstallerVerification("invalid", result.Signer),
        };
    }
}
