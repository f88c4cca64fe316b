namespace ZalvaRa.Cli.Output;

using System.Text.Json.Serialization;
using ZalvaRa.Cli.Output.Json;

/// <summary>
/// Status output envelope.
/// </summary>
public sealed record StatusOutput : JsonOutput
{
    /// <summary>
    /// Fixed per envelope type, so each serialized result names the command that produced it.
    /// </summary>
    public override string Command => "status";

    public required string State { get; init; }

    /// <summary>
    /// Required and non-nullable here, although the daemon's TunnelListResponse allows a null
    /// Active.
    /// </summary>
    public required string Active { get; init; }

    public IReadOnlyList<string>? ConnectionAttempts { get; init; }
}

/// <summary>
/// Tunnel list output envelope.
/// </summary>
public sealed record TunnelListOutput : JsonOutput
{
    public override string Command => "list";

    /// <summary>
    /// Defaults to false when the producer does not set it.
    /// </summary>
    public bool ElevationBroker { get; init; }

    public IReadOnlyList<TunnelListItem> Tunnels { get; init; } = [];
}

/// <summary>
/// Individual tunnel entry for list output.
/// </summary>
public sealed record TunnelListItem
{
    public required string DisplayName { get; init; }

    /// <summary>
    /// Required and non-nullable, unlike TunnelInfo.Id and PackageTunnel.Id, so producers must
    /// supply a value for tunnels that lack one.
    /// </summary>
    public required string Id { get; init; }

    public required string PublicKey { get; init; }

    public required bool HasPresharedKey { get; init; }

    public IReadOnlyList<string> Addresses { get; init; } = [];

    /// <summary>
    /// Required and non-nullable, although TunnelInfo.Endpoint may be null.
    /// </summary>
    public required string Endpoint { get; init; }

    public IReadOnlyList<string> AllowedIps { get; init; } = [];

    public bool Locked { get; init; }
}

/// <summary>
/// Tunnel saved output envelope.
/// </summary>
public sealed record TunnelSavedOutput : JsonOutput
{
    public override string Command => "save";

    /// <summary>
    /// Defaults to empty, so the JSON shows an empty array rather than null when nothing was
    /// installed.
    /// </summary>
    public IReadOnlyList<string> Installed { get; init; } = [];

    public IReadOnlyList<string> Applied { get; init; } = [];
}

/// <summary>
/// Tunnel removed output envelope.
/// </summary>
public sealed record TunnelRemovedOutput : JsonOutput
{
    public override string Command => "remove";
}

/// <summary>
/// Error output envelope.
/// </summary>
public sealed record ErrorOutput : JsonOutput
{
    /// <summary>
    /// Errors share the envelope shape, with Command set to "error".
    /// </summary>
    public override string Command => "error";

    public required string Code { get; init; }
}
