/*
 * Pins the frame format that IpcFrameCodec reads and writes: a header of IpcProtocol.HeaderBytes
 * bytes that begins with the body length as a little-endian Int32, followed by the UTF-8 JSON
 * body. Some tests write real frames into a MemoryStream and read them back. Others build headers
 * by hand so that malformed input reaches the reader. The IpcErrorCodes value in each
 * IpcFrameException tells an oversized frame from any other invalid one.
 */
using System.Buffers.Binary;
using System.Text;
using ZalvaRa.Platform.Ipc;

namespace ZalvaRa.Ipc.Tests;

public sealed class IpcFrameCodecTests
{
    [Fact]
    public async Task Read_CleanEndOfStreamBetweenFrames_ReturnsNull()
    {
        using var stream = new MemoryStream();
        await IpcFrameCodec.WriteAsync(stream, IpcMessages.Request(IpcMessageTypes.GetState, 1), CancellationToken.None);
        // Rewound so the read starts at the frame just written.
        stream.Position = 0;

        Assert.NotNull(await IpcFrameCodec.ReadAsync(stream, CancellationToken.None));
        // The second read starts exactly at the end of the stream, between frames. That is a clean
        // end, so it returns null rather than throwing.
        Assert.Null(await IpcFrameCodec.ReadAsync(stream, CancellationToken.None));
    }

    [Fact]
    public async Task Read_LengthOverTheLimit_IsRefusedAsTooLarge()
    {
        // Only the header is supplied. Reaching for the body would hit the end of the stream and
        // report an invalid frame, so FrameTooLarge shows the length was refused from the header
        // alone.
        var exception = await Assert.ThrowsAsync<IpcFrameException>(() => ReadAsync(Header(IpcProtocol.MaxFrameBytes + 1)));

        Assert.Equal(IpcErrorCodes.FrameTooLarge, exception.Code);
    }

    [Fact]
    public async Task Write_PayloadOverTheLimit_IsRefusedBeforeAnythingIsSent()
    {
        using var stream = new MemoryStream();
        // The payload alone is MaxFrameBytes+2 bytes, counting the quotes, so it exceeds the limit
        // before the envelope is even added.
        var payload = Encoding.UTF8.GetBytes($"\"{new string('a', IpcProtocol.MaxFrameBytes)}\"");

        var exception = await Assert.ThrowsAsync<IpcFrameException>(() =>
            IpcFrameCodec.WriteAsync(stream, new IpcMessage(IpcProtocol.CurrentVersion, "SaveTunnel", 1, payload), CancellationToken.None));

        Assert.Equal(IpcErrorCodes.FrameTooLarge, exception.Code);
        // An empty stream shows the refusal came before any header or partial body was written.
        Assert.Equal(0, stream.Length);
    }

    [Theory]
    [InlineData(2)]
    [InlineData(10)]
    public async Task Read_StreamEndingInsideAFrame_IsRefused(int keptBytes)
    {
        using var whole = new MemoryStream();
        await IpcFrameCodec.WriteAsync(whole, IpcMessages.Request(IpcMessageTypes.GetState, 1), CancellationToken.None);

        var exception = await Assert.ThrowsAsync<IpcFrameException>(() => ReadAsync(whole.ToArray()[..keptBytes]));

        Assert.Equal(IpcErrorCodes.InvalidFrame, exception.Code);
    }

    [Theory]
    [InlineData("""{"version":3,"type":"GetState","correlationId":1}""")]
    [InlineData("""{"version":3,"type":"","correlationId":1,"payload":{}}""")]
    [InlineData("""{"version":3,"type":"GetState","correlationId":1,"payload":{}} {}""")]
    [InlineData("""{"version":3,"type":"GetState","correlationId":1,"payload":[[[[[[[[[[[[[[[[1]]]]]]]]]]]]]]]]}""")]
    public async Task Read_BodyThatIsNotAMessageWithinTheLimits_IsRefused(string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);

        // The header gives the body's exact length, so only the body's content can be what fails.
        var exception = await Assert.ThrowsAsync<IpcFrameException>(() => ReadAsync([.. Header(bytes.Length), .. bytes]));

        Assert.Equal(IpcErrorCodes.InvalidFrame, exception.Code);
    }

    [Fact]
    public async Task Write_TypeLongerThanTheLimit_IsRefused()
    {
        using var stream = new MemoryStream();
        // A type one character past MaxTypeLength is refused when written, reported as an invalid
        // frame rather than an oversized one.
        var message = IpcMessages.Request(new string('T', IpcProtocol.MaxTypeLength + 1), 1);

        var exception = await Assert.ThrowsAsync<IpcFrameException>(() => IpcFrameCodec.WriteAsync(stream, message, CancellationToken.None));

        Assert.Equal(IpcErrorCodes.InvalidFrame, exception.Code);
    }

    private static Task<IpcMessage?> ReadAsync(byte[] bytes) =>
        IpcFrameCodec.ReadAsync(new MemoryStream(bytes), CancellationToken.None);

    /// <summary>
    /// Leaves every header byte after the 4-byte length zero.
    /// </summary>
    private static byte[] Header(int length)
    {
        var header = new byte[IpcProtocol.HeaderBytes];
        BinaryPrimitives.WriteInt32LittleEndian(header, length);
        return header;
    }
}
