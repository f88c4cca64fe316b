/*
 * Seals a tunnel configuration with DPAPI and opens it again. Encode drops a leading _utf8Bom
 * sequence, refuses empty content, and calls CryptProtectData with the CryptprotectLocalMachine
 * flag and the tunnel name as the description. It then copies the sealed bytes into a managed
 * array and frees the native buffer. Decode calls CryptUnprotectData and accepts the result only
 * when the stored description matches the requested name exactly. Before it frees the native
 * plaintext, it zeros it.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ZalvaRa.Platform.Windows.Native;

namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>
/// Tunnel files protected with DPAPI. No entropy is added; the tunnel name is stored as the
/// description and checked when the file is read back.
/// </summary>
/// <remarks>
/// The plaintext returned by CryptUnprotectData is zeroed before its LocalAlloc memory is
/// freed.
/// </remarks>
public sealed class DpapiTunnelFileEncoder : ITunnelFileEncoder
{
    /// <summary>
    /// Compared only against the start of the input, so content saved with or without this prefix
    /// seals the same bytes.
    /// </summary>
    private static readonly byte[] _utf8Bom = [0xEF, 0xBB, 0xBF];

    public string FileExtension => ".conf.dpapi";

    public unsafe byte[] Encode(string tunnelName, ReadOnlySpan<byte> configurationUtf8)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tunnelName);
        // Example: an input of 3 + N bytes that starts with the prefix seals only the N bytes. An
        // input that is exactly the prefix becomes empty and is refused below.
        var content = configurationUtf8.StartsWith(_utf8Bom) ? configurationUtf8[_utf8Bom.Length..] : configurationUtf8;

        if (content.IsEmpty)
        {
            // The check runs after stripping, so it also catches input that held nothing but the
            // prefix.
            throw new ArgumentException("The configuration must not be empty.", nameof(configurationUtf8));
        }

        fixed (byte* pointer = content)
        {
            var input = new Crypt32.DataBlob { Size = (uint)content.Length, Data = pointer };
            var output = new Crypt32.DataBlob();

            // No entropy is passed.
            if (!Crypt32.CryptProtectData(
                &input,
                tunnelName,
                null,
                0,
                0,
                Crypt32.CryptprotectLocalMachine,
                &output))
            {
                // The error code comes from the last P/Invoke error, which is read right after the
                // failing call.
                throw new CryptographicException(Marshal.GetLastPInvokeError());
            }

            try
            {
                // The checked cast throws OverflowException instead of producing a negative
                // length. The returned array is a managed copy that the caller owns.
                return new ReadOnlySpan<byte>(output.Data, checked((int)output.Size)).ToArray();
            }
            finally
            {
                // Runs even when the copy throws. This buffer holds only sealed bytes and is freed
                // without zeroing.
                Kernel32.LocalFree((nint)output.Data);
            }
        }
    }

    public unsafe byte[] Decode(string tunnelName, ReadOnlySpan<byte> fileContent)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tunnelName);

        if (fileContent.IsEmpty)
        {
            throw new InvalidDataException("The tunnel file is empty.");
        }

        fixed (byte* pointer = fileContent)
        {
            var input = new Crypt32.DataBlob { Size = (uint)fileContent.Length, Data = pointer };
            var output = new Crypt32.DataBlob();
            char* description = null;

            // On success, Windows allocates both the description string and the output buffer. The
            // finally block below frees each of them.
            if (!Crypt32.CryptUnprotectData(
                &input,
                &description,
                null,
                0,
                0,
                Crypt32.CryptprotectLocalMachine,
                &output))
            {
                // Sealed into another account or on another machine, or tampered.
                throw new InvalidDataException("The tunnel file cannot be decrypted by this account.", new CryptographicException(Marshal.GetLastPInvokeError()));
            }

            // Every exit from here on, including the name mismatch, passes through the finally
            // that zeros the plaintext.
            try
            {
                // Binding: a file positioned under another name must not be accepted.
                if (!string.Equals(description == null ? null : new string(description), tunnelName, StringComparison.Ordinal))
                {
                    // The comparison is ordinal, so casing counts. A file sealed as "Home" and
                    // read as "home" is refused here even though it has already decrypted.
                    throw new InvalidDataException("The tunnel file belongs to another tunnel.");
                }

                return new ReadOnlySpan<byte>(output.Data, checked((int)output.Size)).ToArray();
            }
            finally
            {
                if (output.Data != null)
                {
                    // Zeroing before LocalFree keeps the plaintext from staying in freed native
                    // memory.
                    CryptographicOperations.ZeroMemory(new Span<byte>(output.Data, checked((int)output.Size)));
                    Kernel32.LocalFree((nint)output.Data);
                }

                if (description != null)
                {
                    Kernel32.LocalFree((nint)description);
                }
            }
        }
    }
}
