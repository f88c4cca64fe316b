using ZalvaRa.Core.Device;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Profile;

namespace ZalvaRa.Service.Device;

/// <summary>
/// The device's reports to the management API that the setup modes make as well as the service:
/// the proven report of an installation key's outcome, keeping a handed-off key, and the unlink.
/// </summary>
public static class DeviceReports
{
    /// <summary>
    /// Keeps a key handed to the installer for the profile updates; the device links with it at the
    /// next start of the service, as a key of its own (not restricted).
    /// </summary>
    public static async Task KeepHandedOffKeyAsync(
        IProfileKeyStore keys, DeviceStateFile state, InstallKey key, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(state);
        await keys.SaveAsync(key, cancellationToken).ConfigureAwait(false);
        await state.WriteAsync(new DeviceStateRecord(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports <paramref name="result"/> (<see cref="InstallKeyProof.ResultOk"/> or
    /// <see cref="InstallKeyProof.ResultFailed"/>) for the key: a challenge, then the report proven
    /// with the key and bound to this machine. The server answers a successful report with the
    /// device token.
    /// </summary>
    public static async Task<DeviceApiAnswer> ReportAsync(
        IDeviceApi api, InstallKey key, string? edition, RegistryMachineIdentity identity, string result,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(identity);
        if (!InstallKeyDerivation.IsEdition(edition))
        {
            // A build without an edition has no locator: nothing can be proven.
            return new DeviceApiAnswer { Status = DeviceCallStatus.Unavailable };
        }

        var locator = InstallKeyDerivation.DeriveLocator(key, edition!);
        var challenge = await api.ChallengeAsync(locator, cancellationToken).ConfigureAwait(false);
        if (challenge.Status != DeviceCallStatus.Succeeded || challenge.Challenge is null)
        {
            return challenge;
        }

        var deviceHash = InstallKeyProof.DeviceHash(locator, identity.MachineId());
        var proof = InstallKeyProof.Compute(key, edition!,
            InstallKeyProof.ReportMessage(locator, result, challenge.Challenge, deviceHash));
        return await api.ReportAsync(locator, result, challenge.Challenge, deviceHash, proof, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reports that the installation with this key failed, so the server stops offering what cannot
    /// be installed; its answer changes nothing here.
    /// </summary>
    public static Task TrySendFailureAsync(
        IDeviceApi api, InstallKey key, string? edition, RegistryMachineIdentity identity,
        CancellationToken cancellationToken) =>
        ReportAsync(api, key, edition, identity, InstallKeyProof.ResultFailed, cancellationToken);

    /// <summary>
    /// Unlinks the device from the management API; the kept token goes once the server has
    /// forgotten it or no longer knows it.
    /// </summary>
    public static async Task TryUnlinkAsync(IDeviceApi api, IDeviceTokenStore tokens, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(tokens);
        if (await tokens.LoadAsync(cancellationToken).ConfigureAwait(false) is not { } token)
        {
            return;
        }

        var answer = await api.UnlinkAsync(token, cancellationToken).ConfigureAwait(false);
        if (answer.Status is DeviceCallStatus.Succeeded or DeviceCallStatus.Unauthorized)
        {
            tokens.Delete();
        }
    }
}
