using System.Security.Cryptography;
using System.Text;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// DPAPI for this user of this machine. The purpose goes in as the entropy, so data protected for one
/// purpose cannot be unprotected as another.
/// </summary>
internal static class Dpapi
{
    public static byte[] Protect(ReadOnlySpan<byte> plaintext, string purpose)
        => ProtectedData.Protect(plaintext.ToArray(), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);

    /// <summary>Throws <see cref="CryptographicException"/> for a blob of another user or purpose, or a damaged one.</summary>
    public static byte[] Unprotect(ReadOnlySpan<byte> protectedData, string purpose)
        => ProtectedData.Unprotect(protectedData.ToArray(), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);
}
