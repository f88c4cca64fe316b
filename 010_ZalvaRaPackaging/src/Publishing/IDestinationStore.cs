/*
 * Declares storage for publish destinations and their SSH credentials, keyed by Guid, with a
 * change event, stamped reads and writes, and staging, commit and discard calls for credentials.
 */
namespace ZalvaRa.Packaging.Publishing;

public interface IDestinationStore
{
    event EventHandler? Changed;
    IReadOnlyList<PublishDestination> Load();
    DestinationSnapshot Read();
    DestinationWriteResult Write(IReadOnlyList<PublishDestination> destinations, string expectedStamp);
    void SaveCredential(Guid id, SshCredential credential);
    void StageCredential(Guid id, SshCredential credential);
    void CommitCredential(Guid id);
    void DiscardStagedCredential(Guid id);
    IReadOnlyList<Guid> PurgeOrphanCredentials();
    SshCredential LoadCredential(Guid id);
    bool HasCredential(Guid id);
    void DeleteCredential(Guid id);
}
