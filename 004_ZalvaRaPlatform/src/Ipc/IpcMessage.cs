/*
 * Defines an IPC message envelope with protocol version, type, correlation id and UTF-8 JSON
 * payload, plus the connected peer's identity.
 */
using System;

namespace ZalvaRa.Platform.Ipc;

public sealed record IpcMessage(
    int ProtocolVersion,
    string Type,
    int CorrelationId,
    ReadOnlyMemory<byte> PayloadUtf8Json);

/// <summary>Connected peer identity.</summary>
public sealed record IpcPeer(
    string UserId,
    int ProcessId,
    bool IsAdministrator,
    bool IsInteractive);
