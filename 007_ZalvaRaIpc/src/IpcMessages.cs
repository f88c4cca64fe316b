/*
 * Builds IpcMessage values stamped with the current protocol version, and reads a message's UTF-8
 * JSON payload back into a typed object. Requests and events take a caller-chosen type name, while
 * results and errors use the fixed types "Result" and "Error". Payloads are serialized through the
 * supplied JsonTypeInfo metadata. A missing payload is written, and read, as an empty JSON object.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Ipc;

namespace ZalvaRa.Ipc;

public static class IpcMessages
{
    /// <summary>
    /// Holds the UTF-8 bytes of an empty JSON object. Builders copy it with ToArray, so no message
    /// holds this static array.
    /// </summary>
    private static readonly byte[] _emptyObject = "{}"u8.ToArray();

    public static IpcMessage Request(string type, int correlationId) =>
        new(IpcProtocol.CurrentVersion, type, correlationId, _emptyObject.ToArray());

    public static IpcMessage Request<T>(
        string type,
        int correlationId,
        T payload,
        JsonTypeInfo<T> typeInfo) =>
        new(
            IpcProtocol.CurrentVersion,
            type,
            correlationId,
            JsonSerializer.SerializeToUtf8Bytes(payload, typeInfo));

    public static IpcMessage Result(int correlationId) =>
        new(
            IpcProtocol.CurrentVersion,
            "Result",
            correlationId,
            _emptyObject.ToArray());

    public static IpcMessage Result<T>(
        int correlationId,
        T payload,
        JsonTypeInfo<T> typeInfo) =>
        new(
            IpcProtocol.CurrentVersion,
            "Result",
            correlationId,
            JsonSerializer.SerializeToUtf8Bytes(payload, typeInfo));

    public static IpcMessage Error(
        int correlationId,
        IpcError error) =>
        new(
            IpcProtocol.CurrentVersion,
            "Error",
            correlationId,
            JsonSerializer.SerializeToUtf8Bytes(error, IpcJsonContext.Default.IpcError));

    public static IpcMessage Error(int correlationId, string code) =>
        Error(correlationId, new IpcError { Code = code });

    /// <summary>
    /// The correlation id is fixed at 0 instead of coming from the caller.
    /// </summary>
    public static IpcMessage Event<T>(
        string type,
        T payload,
        JsonTypeInfo<T> typeInfo) =>
        new(
            IpcProtocol.CurrentVersion,
            type,
            CorrelationId: 0,
            JsonSerializer.SerializeToUtf8Bytes(payload, typeInfo));

    public static bool TryReadPayload<T>(
        IpcMessage message,
        JsonTypeInfo<T> typeInfo,
        [NotNullWhen(true)] out T? payload)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(message);
        // An empty payload is read as "{}", so a type with no required members yields a default
        // instance instead of failing.
        var payloadBytes = message.PayloadUtf8Json.IsEmpty
            ? _emptyObject
            : message.PayloadUtf8Json.Span;
        try
        {
            payload = JsonSerializer.Deserialize(payloadBytes, typeInfo);
            // A JSON literal null deserializes to null and returns false. Only JsonException is
            // caught, so other exceptions propagate.
            return payload is not null;
        }
        catch (JsonException)
        {
            payload = null;
            return false;
        }
    }
}
