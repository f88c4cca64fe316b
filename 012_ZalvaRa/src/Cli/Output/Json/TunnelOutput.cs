/*
 * Immutable record describing one tunnel's identity, state flags, key, address and DNS lists, MTU
 * and peers. All members are required, so every field must be set when the record is built.
 */
using System.Collections.Generic;

namespace ZalvaRa.Cli.Output.Json;

internal sealed record TunnelOutput
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public required bool IsLocked { get; init; }

    public required bool IsActive { get; init; }

    public required string PublicKey { get; init; }

    public required IReadOnlyList<string> Addresses { get; init; }

    public required IReadOnlyList<string> DnsServers { get; init; }

    public required IReadOnlyList<string> DnsSearchDomains { get; init; }

    /// <summary>
    /// Nullable yet required, so an absent MTU must be assigned null explicitly.
    /// </summary>
    public required int? Mtu { get; init; }

    public required IReadOnlyList<PeerOutput> Peers { get; init; }
}
