using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using ZalvaRa.Platform.Ipc;

namespace ZalvaRa.Ipc;

/// <summary>
/// One message per frame, the same at both ends of the pipe: a 4-byte little-endian body length,
/// then a body of at most IpcProtocol.MaxFrameBytes holding one JSON object,
/// {"version":3,"type":"GetState","correlationId":1,"payload":{}}, whose payload is the message's
/// JSON as it was given.
/// </summary>
public static class IpcFrameCodec
{
    private static readonly JsonReaderOptions _bodyOptions = new() { MaxDepth = IpcProtocol.MaxJsonDepth };

    /// <summary>
    /// The payload sits one level inside the body, so it may nest one level less.
    /// </summary>
    private static readonly JsonReaderOptions _payloadOptions = new() { MaxDepth = IpcProtocol.MaxJsonDepth - 1 };

    /// <summary>
    /// Null means the other end closed the stream between two frames. Waiting for a header is
    /// bounded only by the caller's token; once it has come, the body must follow within
    /// IpcProtocol.FrameBodyTimeout.
    /// </summary>
    public static async Task<IpcMessage?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[IpcProtocol.HeaderBytes];
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }
        if (read < header.Length)
        {
            throw new IpcFrameException(IpcErrorCodes.InvalidFrame, "The stream ended inside a frame header.");
        }

        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length > IpcProtocol.MaxFrameBytes)
        {
            throw new IpcFrameException(IpcErrorCodes.FrameTooLarge, $"A frame of {length} bytes is over the limit of {IpcProtocol.MaxFrameBytes}.");
        }

        var body = new byte[length];
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(IpcProtocol.FrameBodyTimeout);
            try
            {
                read = await stream.ReadAtLeastAsync(body, body.Length, throwOnEndOfStream: false, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new IpcFrameException(IpcErrorCodes.InvalidFrame, "The frame body did not arrive in time.", exception);
            }
        }
        if (read < body.Length)
        {
            CryptographicOperations.ZeroMemory(body);
            throw new IpcFrameException(IpcErrorCodes.InvalidFrame, "The stream ended inside a frame body.");
        }

        try
        {
            return Decode(body);
        }
        catch (IpcFrameException)
        {
            CryptographicOperations.ZeroMemory(body);
            throw;
        }
    }

    /// <summary>
    /// Writes the whole frame at once, so a frame over the limit sends nothing. The frame's copy of
    /// the payload is wiped once written.
    /// </summary>
    public static async Task WriteAsync(Stream stream, IpcMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(message);
        var frame = Encode(message);
        try
        {
            await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(frame);
        }
    }

    private static byte[] Encode(IpcMessage message)
    {
        RequireType(message.Type);
        var payload = message.PayloadUtf8Json.IsEmpty ? "{}"u8 : message.PayloadUtf8Json.Span;
        RequireSingleValue(payload);

        // The head holds no secret; the payload is copied once, into the frame that is wiped.
        var head = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(head))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", message.ProtocolVersion);
            writer.WriteString("type", message.Type);
            writer.WriteNumber("correlationId", message.CorrelationId);
            writer.WritePropertyName("payload");
            writer.Flush();
        }

        var length = head.WrittenCount + payload.Length + 1;
        if (length > IpcProtocol.MaxFrameBytes)
        {
            throw new IpcFrameException(IpcErrorCodes.FrameTooLarge, $"A frame of {length} bytes is over the limit of {IpcProtocol.MaxFrameBytes}.");
        }

        var frame = new byte[IpcProtocol.HeaderBytes + length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)length);
        head.WrittenSpan.CopyTo(frame.AsSpan(IpcProtocol.HeaderBytes));
        payload.CopyTo(frame.AsSpan(IpcProtocol.HeaderBytes + head.WrittenCount));
        frame[^1] = (byte)'}';
        return frame;
    }

    /// <summary>
    /// The payload keeps the body's array, so a reader can wipe it in place.
    /// </summary>
    private static IpcMessage Decode(byte[] body)
    {
        int? version = null;
        string? type = null;
        int? correlationId = null;
        ReadOnlyMemory<byte>? payload = null;
        try
        {
            var reader = new Utf8JsonReader(body, _bodyOptions);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                throw Invalid("The frame body is not a JSON object.");
            }
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var name = reader.GetString();
                reader.Read();
                switch (name)
                {
                    case "version":
                        version = reader.GetInt32();
                        break;
                    case "type":
                        type = reader.GetString();
                        break;
                    case "correlationId":
                        correlationId = reader.GetInt32();
                        break;
                    case "payload":
                        var start = (int)reader.TokenStartIndex;
                        reader.Skip();
                        payload = new ReadOnlyMemory<byte>(body, start, (int)reader.BytesConsumed - start);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // Read past the end object also refuses anything after it.
            reader.Read();
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            throw new IpcFrameException(IpcErrorCodes.InvalidFrame, "The frame body is not a well-formed message.", exception);
        }

        if (version is null || correlationId is null || payload is null)
        {
            throw Invalid("The frame lacks its version, correlation id or payload.");
        }
        RequireType(type);
        return new IpcMessage(version.Value, type!, correlationId.Value, payload.Value);
    }

    private static void RequireType(string? type)
    {
        if (string.IsNullOrEmpty(type) || type.Length > IpcProtocol.MaxTypeLength)
        {
            throw Invalid($"A message type must have 1 to {IpcProtocol.MaxTypeLength} characters.");
        }
    }

    private static void RequireSingleValue(ReadOnlySpan<byte> payload)
    {
        try
        {
            var reader = new Utf8JsonReader(payload, _payloadOptions);
            if (reader.Read())
            {
                reader.Skip();
                if (!reader.Read())
                {
                    return;
                }
            }
        }
        catch (JsonException exception)
        {
            throw new IpcFrameException(IpcErrorCodes.InvalidFrame, "The payload is not one JSON value within the depth limit.", exception);
        }
        throw Invalid("The payload is not one JSON value.");
    }

    private static IpcFrameException Invalid(string message) => new(IpcErrorCodes.InvalidFrame, message);
}
