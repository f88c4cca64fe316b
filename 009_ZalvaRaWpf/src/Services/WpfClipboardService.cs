using System.IO;
using System.Windows;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Wpf.Services;

/// <summary>
/// WPF clipboard adapter. Another process can momentarily hold the clipboard open, so a set is retried
/// a few times, 50ms apart.
/// </summary>
/// <remarks>
/// <para>The sets go through a DataObject rather than the single-string
/// <see cref="System.Windows.Clipboard.SetText(string)"/> path: a secret carries the documented
/// exclusion formats so clipboard monitors, Clipboard History and Cloud Clipboard neither keep nor
/// sync it.</para>
/// <para>A secret is cleared later only while the clipboard sequence number still matches the one
/// observed right after it was set, so a newer write is never clobbered.</para>
/// </remarks>
public sealed partial class WpfClipboardService : IClipboardService, IDisposable
{
    private const string ExcludeFromMonitoring = "ExcludeClipboardContentFromMonitorProcessing";
    private const string CanIncludeInHistory = "CanIncludeInClipboardHistory";
    private const string CanUploadToCloud = "CanUploadToCloudClipboard";
    private const int Attempts = 5;

    private readonly SensitiveClipboardClearer _clearer;
    private uint? _sensitiveSequence;

    [System.Runtime.InteropServices.LibraryImport("user32.dll")]
    private static partial uint GetClipboardSequenceNumber();

    public WpfClipboardService(TimeProvider time, IUiDispatcher dispatcher)
        => _clearer = new SensitiveClipboardClearer(time, dispatcher);

    public async Task SetTextAsync(string text, bool isSensitive, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        var data = new DataObject();
        data.SetText(text, TextDataFormat.UnicodeText);
        if (isSensitive)
        {
            // Only the presence of this format matters, so its contents are four zero bytes.
            data.SetData(ExcludeFromMonitoring, new MemoryStream([0, 0, 0, 0]));
            // A DWORD of 0 in these two formats tells Windows not to keep or sync the entry.
            data.SetData(CanIncludeInHistory, new MemoryStream(BitConverter.GetBytes(0)));
            data.SetData(CanUploadToCloud, new MemoryStream(BitConverter.GetBytes(0)));
        }

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // copy: true makes the data stay on the clipboard after this process exits.
                Clipboard.SetDataObject(data, copy: true);
                break;
            }
            catch (System.Runtime.InteropServices.ExternalException) when (attempt < Attempts)
            {
                // Cancelling during a wait throws instead of trying again.
                await Task.Delay(50, cancellationToken);
            }
        }

        if (isSensitive)
        {
            // The sequence is read right after the set. Any later write changes it, and then the
            // scheduled clear does nothing.
            var sequence = GetClipboardSequenceNumber();
            _sensitiveSequence = sequence;
            _clearer.Schedule(() => GetClipboardSequenceNumber() == sequence, ClearQuietly);
        }
        else
        {
            // A plain write replaces the secret, so ClearPendingSecret has nothing of its own left
            // to clear.
            _sensitiveSequence = null;
        }
    }

    public Task<string?> GetTextAsync(CancellationToken cancellationToken)
    {
        try
        {
            // When another process holds the clipboard, the read fails and null is returned, as it
            // is when no text is present.
            return Task.FromResult(Clipboard.ContainsText() ? Clipboard.GetText(TextDataFormat.UnicodeText) : null);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return Task.FromResult<string?>(null);
        }
    }

    public void Dispose() => _clearer.Dispose();

    public void ClearPendingSecret()
    {
        // A sequence observed at set time that no longer matches means someone else already owns the
        // clipboard, and it must be left exactly as they left it.
        if (_sensitiveSequence is { } sequence && GetClipboardSequenceNumber() == sequence)
        {
            ClearQuietly();
        }
        _sensitiveSequence = null;
    }

    /// <summary>Best-effort, never a gesture failure: the user asked to stop, they did not ask for an
    /// exception from it.</summary>
    private static void ClearQuietly()
    {
        try
        {
            Clipboard.Clear();
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
        }
    }
}
