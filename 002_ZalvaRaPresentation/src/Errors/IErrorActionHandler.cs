namespace ZalvaRa.Presentation.Errors;

/// <summary>Recovery actions offered by a user error.</summary>
public interface IErrorActionHandler
{
    /// <summary>Opens the settings surface.</summary>
    void OpenSettings();

    /// <summary>Opens the journal with the failure filter.</summary>
    void OpenJournal();

    /// <summary>Opens the diagnostic preview for sending.</summary>
    void ContactSupport();
}
