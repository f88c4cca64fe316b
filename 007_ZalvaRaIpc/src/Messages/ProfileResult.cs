using System;
using System.Collections.Generic;

namespace ZalvaRa.Ipc.Messages;

// Result of attempting to install a profile through the service.
public sealed record ProfileResult
{
    public required string Outcome { get; init; }

    /// <summary>
    /// Nullable despite the empty default: a JSON null still deserializes to null, so readers must
    /// check.
    /// </summary>
    public IReadOnlyList<string>? Tunnels { get; init; } = Array.Empty<string>();

    public long? Serial { get; init; }

    public int? HttpStatus { get; init; }

    public string? Host { get; init; }

    // Whether continuing would change the live tunnel.
    public bool InterruptsTunnel { get; init; }

    // The notice id the failure declared. 0 = none declared.
    public long NoticeId { get; init; }

    // Whether the install is offered a signing key this installation has not pinned.
    public bool OfferKey { get; init; }

    // Whole seconds from the response's Retry-After hint, advisory only.
    public int? RetryAfterSeconds { get; init; }
}
