/*
 * Checks a signed remote-command JSON object against this device and organization, and on success
 * returns the command's id, type, payload and parsed validity window. Verify reads the raw members
 * through CommandFields.TryRead and looks up the named key in the key ring. It then rebuilds the
 * signed bytes with TryBuildSignedMessage, checks the Ed25519 signature, and only after that runs
 * the recipient and time checks; the first step that fails decides the rejection reason.
 * SignatureEncoding decodes fixed-length base64 keys and signatures, and SignedDate parses
 * second-precision UTC timestamps; SigningKeyRing uses both as well.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalvaRa.Core.Crypto.Signing;

public static class RemoteCommandVerifier
{
    /// <summary>
    /// Written into every signed command message, so a signature made over a different purpose
    /// string, such as a key endorsement, does not verify as a command.
    /// </summary>
    public const string Purpose = "zalvara/command/v1";
    public const string DeviceTargetType = "device";
    /// <summary>
    /// Upper bound on expiresAt minus issuedAt; CheckValidity rejects a longer window even when the
    /// signature is correct.
    /// </summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan ClockTolerance = TrustedClock.Tolerance;

    /// <summary>
    /// Returned as the payload when the command has none, matching the literal {} that
    /// TryBuildSignedMessage signs in that case; Clone detaches it from the parsed document so it
    /// stays usable after that document is disposed.
    /// </summary>
    private static readonly JsonElement _emptyPayload = JsonDocument.Parse("{}")
        .RootElement
        .Clone();

    /// <summary>
    /// Identifier arguments must be hyphenated UUID text ("D" format), or an ArgumentException is
    /// thrown. Every problem with the command itself becomes a rejection instead. referenceTime is
    /// checked both against the key's active window and against the command's dates.
    /// </summary>
    public static RemoteCommandVerification Verify(
        JsonElement command,
        SigningKeyRingState keys,
        string deviceId,
        string organizationId,
        DateTimeOffset referenceTime)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(deviceId);
        ArgumentNullException.ThrowIfNull(organizationId);
        if (!Guid.TryParseExact(deviceId, "D", out var device))
        {
            throw new ArgumentException("The device identifier is not a UUID.", nameof(deviceId));
        }

        if (!Guid.TryParseExact(organizationId, "D", out var organization))
        {
            throw new ArgumentException(
                "The organization identifier is not a UUID.",
                nameof(organizationId));
        }

        // Runs before the key ring status check, so an unreadable command is reported as Malformed
        // even when the ring is untrusted.
        if (!CommandFields.TryRead(command, out var fields))
        {
            return RemoteCommandVerification.Rejected(RemoteCommandRejection.Malformed);
        }
        // An untrusted ring rejects every well-formed command, whatever its key or signature.
        if (keys.Status != SigningKeyRingStatus.Trusted)
        {
            return RemoteCommandVerification.Rejected(
                RemoteCommandRejection.ReactivationRequired);
        }
        if (!keys.TryGetKey(fields.KeyId, out var key))
        {
            return RemoteCommandVerification.Rejected(RemoteCommandRejection.UnknownKey);
        }
        // Both conditions are checked: a key still present in the ring can be flagged retired or
        // be past its NotAfter at referenceTime.
        if (key.Retired || !key.IsActiveAt(referenceTime))
        {
            return RemoteCommandVerification.Rejected(RemoteCommandRejection.RetiredKey);
        }
        if (!TryBuildSignedMessage(fields, out var message))
        {
            return RemoteCommandVerification.Rejected(RemoteCommandRejection.UnsignablePayload);
        }
        // Fixed lengths are required: a 64-byte signature and a 32-byte public key. A decode
        // failure is reported as InvalidSignature, the same as a failed verification.
        if (!SignatureEncoding.TryDecode(fields.Signature, 64, out var signature) ||
            !SignatureEncoding.TryDecode(key.PublicKey, 32, out var publicKey) ||
            !Ed25519Verifier.Verify(publicKey, message, signature))
        {
            return RemoteCommandVerification.Rejected(RemoteCommandRejection.InvalidSignature);
        }

        // Recipient and time checks run only after the signature holds, so a forged command is
        // always reported as InvalidSignature rather than WrongTarget or Expired.
        var rejection = CheckRecipient(fields, device, organization);
        if (rejection == RemoteCommandRejection.None)
        {
            rejection = CheckValidity(
                fields,
                referenceTime,
                out var issuedAt,
                out var expiresAt);
            if (rejection == RemoteCommandRejection.None)
            {
                // The payload is cloned so the result stays valid after the caller's JsonDocument
                // is disposed.
                return RemoteCommandVerification.Verified(new VerifiedRemoteCommand(
                    fields.Id,
                    fields.Type,
                    (fields.Payload ?? _emptyPayload).Clone(),
                    issuedAt,
                    expiresAt));
            }
        }

        return RemoteCommandVerification.Rejected(rejection);
    }

    /// <summary>
    /// Rebuilds the byte sequence the worker signs. The recipient fields are included so a
    /// command cannot be replayed against another device or organization.
    /// </summary>
    internal static bool TryBuildSignedMessage(JsonElement command, [NotNullWhen(true)] out byte[]? message)
    {
        // Reads the fields from raw JSON first, so this overload fails on the same input that
        // Verify rejects as Malformed.
        message = null;
        return CommandFields.TryRead(command, out var fields) &&
            TryBuildSignedMessage(fields, out message);
    }

    private static bool TryBuildSignedMessage(
        CommandFields fields,
        [NotNullWhen(true)] out byte[]? message)
    {
        message = null;
        // An absent payload is signed as the literal {} text.
        var payload = "{}";
        // A present payload is re-encoded canonically; if CanonicalJson cannot encode it, no
        // message is built and Verify reports UnsignablePayload.
        if (fields.Payload is { } payloadValue &&
            !CanonicalJson.TryEncode(payloadValue, out payload, out _))
        {
            return false;
        }

        // Members are appended in ordinal key order: expiresAt, id, issuedAt, keyId,
        // organizationId, payload, purpose, target, type, with id before type inside target. The
        // signature member is left out. Date and identifier strings are signed exactly as
        // received, before any parsing, so the signer must produce byte-identical text.
        var canonical = new StringBuilder();
        canonical.Append("{\"expiresAt\":");
        CanonicalJson.WriteString(canonical, fields.ExpiresAt);
        canonical.Append(",\"id\":");
        CanonicalJson.WriteString(canonical, fields.Id);
        canonical.Append(",\"issuedAt\":");
        CanonicalJson.WriteString(canonical, fields.IssuedAt);
        canonical.Append(",\"keyId\":");
        CanonicalJson.WriteString(canonical, fields.KeyId);
        canonical.Append(",\"organizationId\":");
        CanonicalJson.WriteString(canonical, fields.OrganizationId);
        canonical.Append(",\"payload\":").Append(payload);
        canonical.Append(",\"purpose\":");
        CanonicalJson.WriteString(canonical, Purpose);
        canonical.Append(",\"target\":{\"id\":");
        CanonicalJson.WriteString(canonical, fields.TargetId);
        canonical.Append(",\"type\":");
        CanonicalJson.WriteString(canonical, fields.TargetType);
        canonical.Append("},\"type\":");
        CanonicalJson.WriteString(canonical, fields.Type);
        canonical.Append('}');

        // The UTF-8 bytes of this string are what Ed25519Verifier checks the signature against.
        message = Encoding.UTF8.GetBytes(canonical.ToString());
        return true;
    }

    private static RemoteCommandRejection CheckRecipient(
        CommandFields fields,
        Guid device,
        Guid organization)
    {
        // Target type must equal "device" by ordinal comparison. The target id is parsed as a UUID
        // and compared as a Guid value, so hex letter case in the id does not matter here,
        // although the signature covers the literal text.
        if (!string.Equals(fields.TargetType, DeviceTargetType, StringComparison.Ordinal) ||
            !Guid.TryParseExact(fields.TargetId, "D", out var target) ||
            target != device)
        {
            return RemoteCommandRejection.WrongTarget;
        }
        // Organization is compared only after the target matches, so a command aimed at another
        // device reports WrongTarget even if its organization also differs.
        return Guid.TryParseExact(fields.OrganizationId, "D", out var commandOrganization) &&
            commandOrganization == organization
            ? RemoteCommandRejection.None
            : RemoteCommandRejection.WrongOrganization;
    }

    private static RemoteCommandRejection CheckValidity(
        CommandFields fields,
        DateTimeOffset referenceTime,
        out DateTimeOffset issuedAt,
        out DateTimeOffset expiresAt)
    {
        // Assigned here because the short-circuit may skip the second parse; issuedAt is always
        // assigned by the first TryParse call.
        expiresAt = default;
        if (!SignedDate.TryParse(fields.IssuedAt, out issuedAt) ||
            !SignedDate.TryParse(fields.ExpiresAt, out expiresAt))
        {
            return RemoteCommandRejection.InvalidDate;
        }

        // Worked numbers: issued at T and expiring at T plus 15 minutes is accepted, while T plus
        // 15 minutes 1 second, or an expiry at or before T, gives InvalidLifetime. This check runs
        // before the clock comparisons, so a bad window is reported ahead of Expired.
        var lifetime = expiresAt - issuedAt;
        if (lifetime <= TimeSpan.Zero || lifetime > MaxLifetime)
        {
            return RemoteCommandRejection.InvalidLifetime;
        }
        // ClockTolerance widens both ends: with a tolerance of d, a command is accepted from
        // issuedAt minus d through expiresAt plus d inclusive.
        if (referenceTime < issuedAt - ClockTolerance)
        {
            return RemoteCommandRejection.NotYetValid;
        }
        return referenceTime > expiresAt + ClockTolerance
            ? RemoteCommandRejection.Expired
            : RemoteCommandRejection.None;
    }

    /// <summary>
    /// Holds the raw string values of the command's members; dates and ids stay unparsed here so
    /// the signed message can reproduce them verbatim.
    /// </summary>
    private sealed record CommandFields(
        string Id,
        string KeyId,
        string Type,
        string TargetType,
        string TargetId,
        string OrganizationId,
        JsonElement? Payload,
        string IssuedAt,
        string ExpiresAt,
        string Signature)
    {
        public static bool TryRead(JsonElement command, [NotNullWhen(true)] out CommandFields? fields)
        {
            fields = null;
            // Fails on a non-object, on duplicate member names at the top level or inside target,
            // or on any required member that JsonFields.TryGetString does not return as a string.
            // Members other than those read here are not examined.
            if (command.ValueKind != JsonValueKind.Object ||
                JsonFields.HasDuplicateMembers(command) ||
                !TryGetString(command, "id", out var id) ||
                !TryGetString(command, "keyId", out var keyId) ||
                !TryGetString(command, "type", out var type) ||
                !command.TryGetProperty("target", out var target) ||
                target.ValueKind != JsonValueKind.Object ||
                JsonFields.HasDuplicateMembers(target) ||
                !TryGetString(target, "type", out var targetType) ||
                !TryGetString(target, "id", out var targetId) ||
                !TryGetString(command, "organizationId", out var organizationId) ||
                !TryGetString(command, "issuedAt", out var issuedAt) ||
                !TryGetString(command, "expiresAt", out var expiresAt) ||
                !TryGetString(command, "signature", out var signature))
            {
                return false;
            }

            JsonElement? payload = null;
            // payload is optional, but when present it must be a JSON object; an array, string or
            // null value makes the whole command malformed.
            if (command.TryGetProperty("payload", out var payloadValue))
            {
                if (payloadValue.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }
                payload = payloadValue;
            }

            fields = new CommandFields(
                id,
                keyId,
                type,
                targetType,
                targetId,
                organizationId,
                payload,
                issuedAt,
                expiresAt,
                signature);
            return true;
        }

        private static bool TryGetString(
            JsonElement owner,
            string name,
            [NotNullWhen(true)] out string? value) =>
            JsonFields.TryGetString(owner, name, out value);
    }
}

/// <summary>
/// Decodes base64 only when the text has exactly the padded length for the requested byte count.
/// </summary>
internal static class SignatureEncoding
{
    internal static bool TryDecode(string? base64, int length, [NotNullWhen(true)] out byte[]? bytes)
    {
        bytes = [];
        // Padded base64 length: 64 bytes gives (66 / 3) * 4 = 88 characters, and 32 bytes gives
        // (34 / 3) * 4 = 44.
        var expectedLength = ((length + 2) / 3) * 4;
        if (base64 == null || base64.Length != expectedLength)
        {
            return false;
        }

        // Three spare bytes leave room for any decode of text of the expected length, so
        // TryFromBase64String does not fail for size and the count check alone demands exactly
        // length bytes. For example, 88 characters ending in == decode to 64 bytes.
        var decoded = new byte[length + 3];
        if (!Convert.TryFromBase64String(
                base64,
                decoded,
                out var count) ||
            count != length)
        {
            return false;
        }

        // Copies only the first length bytes, dropping the spare room.
        bytes = decoded.AsSpan(0, length).ToArray();
        return true;
    }

    /// <summary>
    /// Also requires that re-encoding the bytes reproduces the same text, which rejects any other
    /// base64 spelling that decodes to the same bytes.
    /// </summary>
    internal static bool TryDecodeCanonical(
        string? base64,
        int length,
        [NotNullWhen(true)] out byte[]? bytes)
    {
        if (TryDecode(base64, length, out bytes) &&
            string.Equals(Convert.ToBase64String(bytes), base64, StringComparison.Ordinal))
        {
            return true;
        }

        bytes = [];
        return false;
    }
}

/// <summary>
/// Parses timestamps in one fixed shape: four-digit year through seconds with a literal Z, read as
/// UTC.
/// </summary>
internal static class SignedDate
{
    internal const int MinYear = 2000;
    internal const int MaxYear = 9998;
    private const string Format = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
    /// <summary>
    /// 4 + 1 + 2 + 1 + 2 + 1 + 2 + 1 + 2 + 1 + 2 + 1 = 20; the length check rejects fractional
    /// seconds or offsets before parsing.
    /// </summary>
    private const int Length = 20;

    internal static bool TryParse(string? text, out DateTimeOffset value)
    {
        value = default;
        return text != null &&
            text.Length == Length &&
            DateTimeOffset.TryParseExact(
                text,
                Format,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out value) &&
            IsInRange(value);
    }

    /// <summary>
    /// Years outside 2000 through 9998 are refused even when the text parses; the year is read
    /// after conversion to UTC.
    /// </summary>
    internal static bool IsInRange(DateTimeOffset value)
    {
        var year = value.UtcDateTime.Year;
        return year is >= MinYear and <= MaxYear;
    }
}
