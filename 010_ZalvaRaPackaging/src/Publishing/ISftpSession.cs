/*
 * Declares path-based remote file operations for an SFTP session: checks, byte upload, permission
 * modes, replacing rename and delete.
 */
namespace ZalvaRa.Packaging.Publishing;

public interface ISftpSession
{
    bool Exists(string path);
    bool IsDirectory(string path);
    void Upload(string path, byte[] content);
    void SetPermissions(string path, short mode);
    void RenameReplacing(string source, string target);
    void Delete(string path);
}
