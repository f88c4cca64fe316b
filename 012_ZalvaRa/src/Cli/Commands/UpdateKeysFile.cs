/*
 * Reads a list of update signing keys and collects their key ids. For any path not ending in .dll,
 * ReadList returns the file's raw bytes; for a .dll, it opens the PE image and returns the bytes
 * of the embedded manifest resource named ZalvaRa.UpdateKeys.txt. KeyIdsIn finds fixed-length
 * candidates in text, parses each one with UpdateSigningKey.TryParse and gathers the distinct ids.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using ZalvaRa.Core.Updates;

namespace ZalvaRa.Cli.Commands;

/// <summary>
/// Lit la liste des clés de signature des mises à jour, soit dans un fichier, soit dans la
/// ressource <c>ZalvaRa.UpdateKeys.txt</c> d'un assembly, et en extrait les identifiants
/// de clé.
/// </summary>
internal static partial class UpdateKeysFile
{
    public static byte[] ReadList(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".dll", StringComparison.OrdinalIgnoreCase))
        {
            return File.ReadAllBytes(path);
        }

        using var stream = File.OpenRead(path);
        using var image = new PEReader(stream);
        var metadata = image.GetMetadataReader();
        foreach (var handle in metadata.ManifestResources)
        {
            var resource = metadata.GetManifestResource(handle);
            // A resource with a non-nil Implementation is stored in another file or assembly, so
            // only resources embedded in this image are read.
            if (!resource.Implementation.IsNil)
            {
                continue;
            }

            if (!metadata.StringComparer.Equals(resource.Name, "ZalvaRa.UpdateKeys.txt"))
            {
                continue;
            }

            var cor = image.PEHeaders.CorHeader!;
            // Resource offsets are relative to the CLI resources directory, and each entry starts
            // with a four-byte length followed by that many bytes.
            var block = image.GetSectionData(cor.ResourcesDirectory.RelativeVirtualAddress);
            var reader = block.GetReader();
            reader.Offset = (int)resource.Offset;
            var length = reader.ReadInt32();
            return reader.ReadBytes(length);
        }

        // If no embedded resource has that name, the result is empty rather than an error.
        return [];
    }

    public static HashSet<string> KeyIdsIn(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in PairPattern().Matches(text))
        {
            // A candidate that matches the pattern but fails to parse is skipped, and repeated ids
            // are stored once in the ordinal set.
            if (UpdateSigningKey.TryParse(match.Value, out var key))
            {
                ids.Add(key.KeyId);
            }
        }

        return ids;
    }

    public static string ReadText(string path) => File.ReadAllText(path, System.Text.Encoding.UTF8);

    [GeneratedRegex(@"[A-Za-z0-9+/]{43}=\.[A-Za-z0-9+/]{3486}==", RegexOptions.CultureInvariant)]
    private static partial Regex PairPattern();
}
