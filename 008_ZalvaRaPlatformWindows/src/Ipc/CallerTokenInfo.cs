namespace ZalvaRa.Platform.Windows.Ipc;

/// <summary>The SIDs of a pipe client's access token that its role is decided from.</summary>
/// <param name="UserSid">The SID of the user; empty for an anonymous token.</param>
/// <param name="EnabledGroupSids">The groups enabled in the token.</param>
/// <param name="DenyOnlyGroupSids">The groups kept in the token for deny entries only.</param>
public sealed record CallerTokenInfo(
    string UserSid, IReadOnlyCollection<string> EnabledGroupSids, IReadOnlyCollection<string> DenyOnlyGroupSids);
