using System.IO;
using System.Reflection;
using System.Text;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// The host's pinned deployment public key, embedded as a manifest resource. A build without the resource
/// reports no embedded key.
/// </summary>
internal static class EmbeddedDeploymentKey
{
    public const string ResourceName = "ZalvaRa.DeploymentPublicKey.txt";

    /// <summary>The embedded text, or null when this build carries none.</summary>
    public static string? Read()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            return null;
        }
        // The resource is read as ASCII, and surrounding whitespace is trimmed so a trailing
        // newline is not part of the key.
        using var reader = new StreamReader(stream, Encoding.ASCII);
        var text = reader.ReadToEnd().Trim();
        // Whitespace-only content counts as no key, the same as a missing resource.
        return text.Length == 0 ? null : text;
    }
}
