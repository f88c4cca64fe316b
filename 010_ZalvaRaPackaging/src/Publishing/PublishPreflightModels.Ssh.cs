using System.Linq;

namespace ZalvaRa.Packaging.Publishing;

/// <summary>
/// What the publishing pipeline knows about an SSH identity file.
/// </summary>
public sealed record SshKeyInfo(
    string Format,       // container format of the key file
    string KeyType,      // algorithm and size of the key
    bool IsEncrypted,    // private data is passphrase-protected
    bool IsSecurityKey); // key on a FIDO/U2F security device

/// <summary>The verdict for an SSH key: usable, or a ready-to-show problem.</summary>
public sealed record SshKeyCheck(
    string? Problem,                    // null = usable; otherwise a user-facing explanation
    string? PublicKeyFingerprint = null,
    string? Comment = null)             // comment line of the matching public key, if any
{
    public bool IsUsable => Problem is null;

    /// <summary>
    /// Max length of a public-key comment; longer comments are truncated.
    /// </summary>
    public const int MaxCommentLength = 100;

    /// <summary>
    /// Sanitizes a public-key comment for safe display: strips any character outside printable
    /// ASCII (0x20-0x7E), which removes ESC sequences, newlines, tabs, and other terminal-control
    /// material, trims the result and truncates it to <see cref="MaxCommentLength"/> characters.
    /// A comment with nothing left becomes null.
    /// </summary>
    public static string? CleanComment(string? comment)
    {
        if (string.IsNullOrWhiteSpace(comment))
            return null;
        // Filtering works per UTF-16 char, so any non-ASCII letter is dropped too: "José" becomes
        // "Jos".
        var ascii = new string(comment.Where(c => c >= 0x20 && c <= 0x7E).ToArray());
        // Tabs and newlines are already gone, so this only strips spaces. Trimming before
        // truncating means the 100-character limit counts from the first visible character.
        ascii = ascii.Trim();
        // A 150-character comment keeps only its first 100 characters.
        if (ascii.Length > MaxCommentLength)
            ascii = ascii.Substring(0, MaxCommentLength);
        // A comment made only of control characters, such as a lone ESC, gets past the whitespace
        // check but filters down to empty, so it still ends up null here.
        return ascii.Length > 0 ? ascii : null;
    }
}
