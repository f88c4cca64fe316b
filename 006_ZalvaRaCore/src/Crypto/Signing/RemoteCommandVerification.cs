/*
 * Holds the outcome of checking a remote command, either the verified command or a rejection
 * reason, and can only be built through the two internal factory methods.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Crypto.Signing;

public sealed class RemoteCommandVerification
{
    private RemoteCommandVerification(
        VerifiedRemoteCommand? command,
        RemoteCommandRejection rejection)
    {
        Command = command;
        Rejection = rejection;
    }

    public VerifiedRemoteCommand? Command { get; }
    public RemoteCommandRejection Rejection { get; }

    /// <summary>
    /// Verification is judged only by Command being non-null, so after a true result callers can
    /// read Command without a null check.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Command))]
    public bool IsVerified => Command is not null;

    internal static RemoteCommandVerification Verified(VerifiedRemoteCommand command)
        => new(command, RemoteCommandRejection.None);

    internal static RemoteCommandVerification Rejected(RemoteCommandRejection rejection)
        => new(null, rejection);
}
