namespace ZalvaRa.Presentation.Preferences;

/// <summary>Loads and saves user preferences in client storage.</summary>
public interface IUserPreferencesStore
{
    /// <summary>Loads the preferences, returning defaults when none are stored.</summary>
    Task<UserPreferences> LoadAsync(CancellationToken cancellationToken);

    /// <summary>Stores preferences, throwing an established exception on an I/O failure.</summary>
    Task SaveAsync(UserPreferences preferences, CancellationToken cancellationToken);
}
