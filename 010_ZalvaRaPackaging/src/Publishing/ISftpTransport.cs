/*
 * Declares how publishing reaches an SFTP destination and checks SSH credentials.
 */
namespace ZalvaRa.Packaging.Publishing;

public interface ISftpTransport
{
    /// <summary>
    /// Caller work receives an ISftpSession; the async result is an SftpOutcome.
    /// </summary>
    Task<SftpOutcome> RunAsync(PublishDestination destination, SshCredential credential,
        Action<ISftpSession> work, CancellationToken cancellationToken);
    SshKeyCheck CheckKey(SshCredential credential);
}
