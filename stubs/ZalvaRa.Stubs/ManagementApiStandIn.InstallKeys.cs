// Stand-in for the install-key package downloads of the management API: the envelope sealed for a
// key is served at p/<locator>.conf below the base address, as 005's InstallKeyFetcher asks for it.
// The same registration lets the device routes check the proofs made with that key.
using System.Net;
using System.Text;
using ZalvaRa.Core.InstallKeys;

namespace ZalvaRa.Stubs;

public sealed partial class ManagementApiStandIn
{
    private readonly Dictionary<string, string> _envelopes = new(StringComparer.Ordinal);

    /// <summary>
    /// Issues <paramref name="key"/> for <paramref name="edition"/>: the deployment package is
    /// sealed for it and served at its locator. Returns the locator.
    /// </summary>
    public string IssueInstallKey(InstallKey key, string edition, string package)
    {
        var locator = InstallKeyDerivation.DeriveLocator(key, edition);
        var envelope = InstallKeyEnvelope.Seal(package, key, edition);
        lock (_state)
        {
            _keys[locator] = (key, edition);
            _envelopes[locator] = envelope;
        }

        return locator;
    }

    private void MapInstallKeyRoutes() => Map(HttpMethod.Get, InstallKeyDerivation.Folder + "*", (request, file) =>
    {
        lock (_state)
        {
            return Task.FromResult(
                file.EndsWith(InstallKeyDerivation.Extension, StringComparison.Ordinal)
                && _envelopes.TryGetValue(file[..^InstallKeyDerivation.Extension.Length], out var envelope)
                    ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.ASCII.GetBytes(envelope)) }
                    : Answer(HttpStatusCode.NotFound));
        }
    });
}
