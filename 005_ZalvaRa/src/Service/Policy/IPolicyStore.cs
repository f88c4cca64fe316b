using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Policy;

/// <summary>
/// The device policy files: the local policy, the trust anchors, the token last fetched from the
/// policy address, and the refresh bookkeeping.
/// </summary>
public interface IPolicyStore
{
    /// <summary>The policy keys built into this edition, trusted without a trust file.</summary>
    IReadOnlyList<PolicyTrustKey> BuiltInKeys { get; }

    /// <summary>A change marker of the policy files: it differs as soon as one of them changed.</summary>
    string Stamp();

    /// <summary>The local policy, signed or plain, or <c>null</c> when there is none.</summary>
    byte[]? ReadLocal();

    PolicyTrustSettings ReadTrust();

    PolicyTrustDocument? ReadTrustDocument();

    /// <summary>The token last fetched from the policy address, or <c>null</c>.</summary>
    string? ReadRemoteToken();

    PolicyStateRecord ReadState();

    Task<PolicyStateRecord> UpdateStateAsync(
        Func<PolicyStateRecord, PolicyStateRecord> update, CancellationToken cancellationToken);

    Task WriteRemoteTokenAsync(string token, CancellationToken cancellationToken);

    Task WriteTrustAsync(PolicyTrustDocument trust, CancellationToken cancellationToken);

    Task WriteLocalAsync(byte[] content, bool isSigned, CancellationToken cancellationToken);

    Task DeleteLocalAsync(CancellationToken cancellationToken);
}
