using System.IO;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// The operator's preferences as a JSON file. They only shape the screens, so a file that cannot be
/// read gives the defaults and one that cannot be written keeps the last saved.
/// </summary>
internal sealed class JsonSettingsStore : IPackagerSettingsStore
{
    private readonly string _path;

    public JsonSettingsStore(string path) => _path = path;

    public PackagerSettings Load()
    {
        try
        {
            var file = new FileInfo(_path);
            // The serializer ignores anything over its bound, so such a file is not read at all.
            return file.Exists && file.Length <= PackagerSettingsSerializer.MaxBytes
                ? PackagerSettingsSerializer.Deserialize(File.ReadAllBytes(_path))
                : new PackagerSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new PackagerSettings();
        }
    }

    public void Save(PackagerSettings settings)
    {
        try
        {
            PrivateFiles.WriteAtomic(_path, PackagerSettingsSerializer.Serialize(settings));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
