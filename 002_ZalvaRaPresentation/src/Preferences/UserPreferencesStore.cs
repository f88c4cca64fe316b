using System.Text.Json;

namespace ZalvaRa.Presentation.Preferences;

/// <summary>The preferences as a JSON file in the user's own application data.</summary>
public sealed class UserPreferencesStore : IUserPreferencesStore
{
    private const string FileName = "preferences.json";

    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public UserPreferencesStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;
    }

    /// <summary>The file the preferences are read from and written to.</summary>
    public string Path { get; }

    /// <summary>The store of the signed-in user, in the product's folder of their local application data.</summary>
    public static UserPreferencesStore ForCurrentUser(string dataFolderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolderName);
        return new UserPreferencesStore(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dataFolderName, FileName));
    }

    /// <summary>
    /// A missing or unreadable JSON file gives the defaults, and so does an unknown language or
    /// theme for that one value. I/O failures other than a missing file are thrown.
    /// </summary>
    public async Task<UserPreferences> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(Path))
        {
            return UserPreferences.Default;
        }

        UserPreferences? stored;
        try
        {
            await using var stream = File.OpenRead(Path);
            stored = await JsonSerializer.DeserializeAsync<UserPreferences>(stream, _json, cancellationToken);
        }
        catch (JsonException)
        {
            return UserPreferences.Default;
        }

        if (stored is null)
        {
            return UserPreferences.Default;
        }

        return stored with
        {
            Language = LanguagePreferences.IsKnown(stored.Language) ? stored.Language : LanguagePreferences.System,
            Theme = ThemePreferences.IsKnown(stored.Theme) ? stored.Theme : ThemePreferences.System,
        };
    }

    /// <inheritdoc />
    public async Task SaveAsync(UserPreferences preferences, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        await using var stream = File.Create(Path);
        await JsonSerializer.SerializeAsync(stream, preferences, _json, cancellationToken);
    }
}
