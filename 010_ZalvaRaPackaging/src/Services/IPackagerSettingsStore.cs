namespace ZalvaRa.Packaging.Services;

/// <summary>
/// Loads and saves the operator preferences.
/// </summary>
public interface IPackagerSettingsStore
{
    /// <summary>
    /// Load returns a PackagerSettings value that is not declared nullable.
    /// </summary>
    PackagerSettings Load();
    void Save(PackagerSettings settings);
}
