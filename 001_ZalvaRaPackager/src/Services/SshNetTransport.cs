using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Renci.SshNet;
using Renci.SshNet.Common;
using ZalvaRa.Packaging.Publishing;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// SSH.NET adapter behind the packaging transport boundary. The host key is judged by
/// <see cref="HostKeyPolicy.Decide"/> before the session trusts it.
/// </summary>
internal sealed partial class SshNetTransport : ISftpTransport
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(30);

    public SshKeyCheck CheckKey(SshCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        try
        {
            using var key = Load(credential);
            // The fingerprint comes from the first host key algorithm only; a key with none
            // reports a null fingerprint.
            var fingerprint = key.HostKeyAlgorithms.FirstOrDefault() is { } algorithm
                ? HostKeyPolicy.FingerprintOf(algorithm.Data) : null;
            return new SshKeyCheck(null, fingerprint, SshKeyCheck.CleanComment(key.Key.Comment));
        }
        catch (Exception exception) when (IsKeyFailure(exception))
        {
            // Only the exception type name is reported, so key material in a message cannot reach
            // the result.
            return new SshKeyCheck(exception.GetType().Name, null, null);
        }
    }

    /// <summary>A key the reader rejects or cannot open.</summary>
    private static bool IsKeyFailure(Exception exception) =>
        exception is SshException or InvalidOperationException or ArgumentException or NotSupportedException
            or FormatException or CryptographicException;

    public Task<SftpOutcome> RunAsync(PublishDestination destination, SshCredential credential,
        Action<ISftpSession> work, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(work);
        // Cancelling before the task starts skips Run entirely.
        return Task.Run(() => Run(destination, credential, work, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Loads the key bytes into the reader through a copy that is zeroed again; the protected copy stays in the
    /// packager.
    /// </summary>
    private static PrivateKeyFile Load(SshCredential credential)
    {
        var bytes = credential.PrivateKey.ToArray();
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            return credential.HasPassphrase
                ? new PrivateKeyFile(stream, credential.Passphrase)
                : new PrivateKeyFile(stream);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>Truncates a message to 120 characters and keeps only printable ASCII.</summary>
    private static string Ascii(string message)
    {
        var clean = message.Length > 120 ? message[..120] : message;
        // Characters outside space through tilde, including newlines, are removed after
        // truncation, so the result can be shorter than 120.
        return new string(clean.Where(character => character >= ' ' && character <= '~').ToArray());
    }

    private sealed class Session(SftpClient client) : ISftpSession
    {
        public bool Exists(string path) => Guard(() => client.Exists(path));

        public bool IsDirectory(string path) => Guard(() => client.Exists(path) && client.GetAttributes(path).IsDirectory);

        public void Upload(string path, byte[] content) => Guard(() =>
        {
            using var source = new MemoryStream(content, writable: false);
            // canOverride false makes the upload fail on an existing path instead of replacing it.
            client.UploadFile(source, path, canOverride: false);
            return true;
        });

        public void SetPermissions(string path, short mode) => Guard(() =>
        {
            client.ChangePermissions(path, ToSshNetMode(mode));
            return true;
        });

        public void RenameReplacing(string source, string target) => Guard(() =>
        {
            client.RenameFile(source, target, true);
            return true;
        });

        public void Delete(string path) => Guard(() =>
        {
            client.DeleteFile(path);
            return true;
        });

        /// <summary>
        /// SSH.NET signals a refused operation as <see cref="Renci.SshNet.Common.SftpPermissionDeniedException"/>,
        /// which this contract reports as <see cref="UnauthorizedAccessException"/>.
        /// </summary>
        private static T Guard<T>(Func<T> operation)
        {
            try
            {
                return operation();
            }
            catch (Renci.SshNet.Common.SftpPermissionDeniedException exception)
            {
                throw new UnauthorizedAccessException("Permission denied by the SFTP server.", exception);
            }
        }
    }

    /// <summary>
    /// SSH.NET takes the mode written as decimal digits, so the octal mode 0644 is passed as 644.
    /// </summary>
    internal static short ToSshNetMode(short mode) =>
        (short)(((mode >> 6) & 7) * 100 + ((mode >> 3) & 7) * 10 + (mode & 7));
}
