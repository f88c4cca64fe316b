namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>
/// Transforms a tunnel configuration between its cleartext form and the form kept on disk.
/// </summary>
/// <remarks>
/// The name binds the encoded form to the tunnel it was produced for: the caller supplies
/// it so that an encoded file copied under another tunnel's name fails to decode instead
/// of standing in for that tunnel's configuration.
/// </remarks>
public interface ITunnelFileEncoder
{
    /// <summary>Extension of the files this encoder reads and writes.</summary>
    string FileExtension { get; }

    /// <summary>Encodes a cleartext configuration for writing to disk.</summary>
    byte[] Encode(string tunnelName, ReadOnlySpan<byte> configurationUtf8);

    /// <summary>Decodes a configuration read from disk back into its cleartext form.</summary>
    byte[] Decode(string tunnelName, ReadOnlySpan<byte> fileContent);
}
