/*
 * Reads a tunnel adapter's configuration through NtAdapterApi and parses it into
 * AdapterStatistics, returning null on any failure. It opens the adapter by name, then retries
 * GetConfiguration with a larger pinned buffer each time the driver reports ErrorMoreData with a
 * bigger required size. Attempt count and buffer size are both capped. A missing native library
 * and a read error are logged. An unopenable adapter or exhausted retries return null without
 * logging. Each buffer is zeroed after its attempt, and the adapter handle is closed on every path
 * after a successful open.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using ZalvaRa.Platform.Windows.Native;

namespace ZalvaRa.Platform.Windows.Tunnel;

/// <summary>
/// Reads the live counters the driver keeps for the adapter, through <c>NtAdapterApi</c>.
/// </summary>
/// <remarks>
/// The buffer holds key material and is zeroed after every attempt, once the result has
/// been parsed out of it.
/// </remarks>
public sealed partial class NtAdapterStatisticsReader : IAdapterStatisticsReader
{
    private const int InitialBufferSize = 4096;

    /// <summary>
    /// The loop stops before allocating once the requested size exceeds this cap.
    /// </summary>
    private const int MaxBufferSize = 1024 * 1024;

    /// <summary>
    /// Allows at most three regrowths after the first call.
    /// </summary>
    private const int MaxAttempts = 4;

    private const int ErrorMoreData = 234;

    private readonly ILogger<NtAdapterStatisticsReader> _logger;

    public NtAdapterStatisticsReader(ILogger<NtAdapterStatisticsReader> logger)
    {
        _logger = logger;
    }

    public AdapterStatistics? TryRead(string adapterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);

        nint adapter;

        try
        {
            adapter = NtAdapterApi.OpenAdapter(adapterName);
        }
        catch (DllNotFoundException exception)
        {
            LogLibraryMissing(_logger, exception);
            return null;
        }

        if (adapter == 0)
        {
            return null;
        }

        try
        {
            var size = (uint)InitialBufferSize;

            // Example: the first call uses 4096 bytes. The driver reports 6000 with ErrorMoreData,
            // so the second attempt uses 6000. If it had asked for 2,000,000, the loop would end
            // and return null.
            for (var attempt = 0; attempt < MaxAttempts && size <= MaxBufferSize; attempt++)
            {
                // Pinning keeps the array at one address, so the zeroing in finally reaches the
                // memory the driver wrote to.
                var buffer = GC.AllocateArray<byte>((int)size, pinned: true);

                try
                {
                    var required = size;
                    bool success;
                    int lastError;

                    unsafe
                    {
                        fixed (byte* pointer = buffer)
                        {
                            success = NtAdapterApi.GetConfiguration(adapter, pointer, ref required);
                        }
                    }

                    if (success)
                    {
                        // Math.Min bounds the slice by the real buffer length if required exceeds
                        // size. Parsing finishes before the finally zeros the buffer.
                        return AdapterConfigurationLayout.Parse(
                            buffer.AsSpan(0, (int)Math.Min(required, size)));
                    }

                    lastError = Marshal.GetLastPInvokeError();

                    // More-data without a larger size would repeat the same call, so it is treated
                    // as a failure like any other error.
                    if (lastError != ErrorMoreData || required <= size)
                    {
                        LogReadFailed(_logger, adapterName, lastError);
                        return null;
                    }

                    size = required;
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(buffer);
                }
            }

            // Reached when the attempts run out or the requested size passes MaxBufferSize.
            return null;
        }
        finally
        {
            // Also runs when Parse throws.
            NtAdapterApi.CloseAdapter(adapter);
        }
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "The adapter library is missing next to the service executable.")]
    private static partial void LogLibraryMissing(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Reading the configuration of adapter {AdapterName} failed with Win32 error {Error}.")]
    private static partial void LogReadFailed(ILogger logger, string adapterName, int error);
}
