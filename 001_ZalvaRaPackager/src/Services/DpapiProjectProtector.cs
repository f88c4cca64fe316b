/*
 * Protect and Unprotect pass the same fixed purpose string to Dpapi, so project data is
 * unprotected under the purpose it was protected with.
 */
using ZalvaRa.Packaging.Projects;

namespace ZalvaRa.Packager.Services;

/// <summary>Per-user DPAPI under the packager's project purpose.</summary>
internal sealed class DpapiProjectProtector : IProjectProtector
{
    public byte[] Protect(ReadOnlySpan<byte> plaintext) => Dpapi.Protect(plaintext, "zalvara/packager-project/v1");

    public byte[] Unprotect(ReadOnlySpan<byte> protectedData) =>
        Dpapi.Unprotect(protectedData, "zalvara/packager-project/v1");
}
