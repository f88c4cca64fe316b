/*
 * Turns the native configuration buffer into adapter statistics. It reads the peer count from the
 * fixed-size interface header, then walks the peer records that follow. Each peer record is
 * followed by its allowed-IP entries, so records vary in length. It sums the sent and received
 * bytes and keeps the latest handshake time.
 */
using System.Buffers.Binary;

namespace ZalvaRa.Platform.Windows.Native;

/// <summary>
/// Offsets into the native <c>WG_INTERFACE</c> buffer returned by <c>WireGuardGetConfiguration</c>.
/// Kept separate from the P/Invoke signatures so the layout can be tested without loading the DLL.
/// </summary>
internal static class AdapterConfigurationLayout
{
    public const int InterfaceSize = 80;

    public const int InterfacePeersCountOffset = 72;

    public const int PeerSize = 136;

    public const int PeerTxBytesOffset = 104;

    public const int PeerRxBytesOffset = 112;

    public const int PeerLastHandshakeOffset = 120;

    public const int PeerAllowedIpsCountOffset = 128;

    public const int AllowedIpSize = 24;

    public static ZalvaRa.Platform.Windows.Tunnel.AdapterStatistics Parse(ReadOnlySpan<byte> buffer)
    {
        // A buffer shorter than the header yields zero counters and no handshake instead of
        // throwing.
        if (buffer.Length < InterfaceSize)
        {
            return new Windows.Tunnel.AdapterStatistics(0, 0, null);
        }

        var peersCount = BinaryPrimitives.ReadUInt32LittleEndian(buffer[InterfacePeersCountOffset..]);

        long offset = InterfaceSize;
        ulong tx = 0;
        ulong rx = 0;
        long lastHandshake = 0;

        for (uint peer = 0; peer < peersCount; peer++)
        {
            // Parsing stops at the first peer record that would run past the buffer end, and the
            // totals gathered so far are kept.
            if (offset + PeerSize > buffer.Length)
            {
                break;
            }

            var record = buffer.Slice((int)offset, PeerSize);
            tx += BinaryPrimitives.ReadUInt64LittleEndian(record[PeerTxBytesOffset..]);
            rx += BinaryPrimitives.ReadUInt64LittleEndian(record[PeerRxBytesOffset..]);
            var handshake = BinaryPrimitives.ReadInt64LittleEndian(record[PeerLastHandshakeOffset..]);
            lastHandshake = Math.Max(lastHandshake, handshake);

            var allowedIpsCount = BinaryPrimitives.ReadUInt32LittleEndian(record[PeerAllowedIpsCountOffset..]);
            // The next peer starts after this record and its allowed-IP entries. For example, 2
            // entries move the offset 136 + 2 × 24 = 184 bytes. The long arithmetic keeps a huge
            // count from overflowing.
            offset += PeerSize + allowedIpsCount * (long)AllowedIpSize;
        }

        // The handshake is read as a Windows file time; a value of zero or less means no
        // handshake.
        DateTimeOffset? latest = lastHandshake <= 0
            ? null
            : new DateTimeOffset(DateTime.FromFileTimeUtc(lastHandshake));

        return new Windows.Tunnel.AdapterStatistics(ToInt64(rx), ToInt64(tx), latest);
    }

    /// <summary>
    /// Clamps byte sums above long.MaxValue to long.MaxValue so they cannot turn negative.
    /// </summary>
    private static long ToInt64(ulong value) => value <= long.MaxValue ? (long)value : long.MaxValue;
}
