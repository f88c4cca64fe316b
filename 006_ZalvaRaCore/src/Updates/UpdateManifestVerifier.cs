/*
 * Parses a bounded UTF-8 JSON update manifest, checks its shape, verifies two signatures over a
 * canonical message rebuilt from it, then checks target, versions, URLs, digest, size and dates in
 * that order, returning the first rejection met. Verify caps the input length, parses with strict
 * options and turns any exception into Malformed. VerifyElement drives the checks on raw strings
 * gathered by the nested Fields record, and calls the public TryBuildSignedMessage for the signed
 * bytes. A manifest passing every check comes back Verified, carrying NotNewer when its version is
 * not above the installed one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using ZalvaRa.Core.Crypto.Signing;

namespace ZalvaRa.Core.Updates;

/// <summary>Verifies a hybrid-signed update manifest and selects an update for one target.</summary>
public static class UpdateManifestVerifier
{
    /// <summary>
    /// Added to the signed message as a "purpose" member, which ties both signatures to this
    /// string; a manifest carrying its own "purpose" member is rejected instead.
    /// </summary>
    public const string Purpose = "zalvara/manifest/v2";

    /// <summary>
    /// Empty input or input longer than this is Malformed before any parsing.
    /// </summary>
    public const int MaxManifestBytes = 16 * 1024;

    /// <summary>
    /// Inclusive bound: sizeBytes 536870912 passes, 536870913 is InvalidSize.
    /// </summary>
    public const long MaxPackageBytes = 512L * 1024L * 1024L;

    /// <summary>
    /// Bounds expiresAt minus issuedAt; exactly seven days is accepted.
    /// </summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// Applied only to issuedAt; expiry gets no tolerance.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Each must be present as a string, or Fields.TryRead fails and the result is Malformed.
    /// </summary>
    private static readonly string[] _requiredStrings =
    [
        "version", "platform", "arch", "channel", "url", "sha256", "issuedAt", "expiresAt", "keyId",
        "signature", "signatureMlDsa",
    ];

    /// <summary>
    /// Any other member name gives UnknownMember before fields are read, so a misspelt optional
    /// member rejects the manifest rather than being ignored; "purpose" is absent here but is
    /// already rejected earlier as Malformed.
    /// </summary>
    private static readonly HashSet<string> _knownMembers =
    [
        "version", "platform", "arch", "channel", "url", "sha256", "sizeBytes", "minimumVersion",
        "mandatory", "issuedAt", "expiresAt", "releaseNotesUrl", "artifactSignatureUrl", "keyId",
        "signature", "signatureMlDsa",
    ];

    /// <summary>
    /// Comments, trailing commas or nesting deeper than four make Parse throw, which Verify maps to
    /// Malformed.
    /// </summary>
    private static readonly JsonDocumentOptions _options = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 4,
    };

    /// <summary>
    /// The two signature member names are left out of the signed message.
    /// </summary>
    private const string SignatureMember = "signature";

    private const string MlDsaSignatureMember = "signatureMlDsa";

    public static UpdateManifestVerification Verify(
        ReadOnlySpan<byte> utf8Json,
        IReadOnlyList<UpdateSigningKey> keys,
        UpdateTarget target,
        DateTimeOffset? highestIssuedAt,
        DateTimeOffset now)
    {
        // These throw rather than returning a rejection because they sit outside the try block.
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(target);
        if (utf8Json.IsEmpty || utf8Json.Length > MaxManifestBytes)
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.Malformed);
        }

        // The span is copied with ToArray because Parse takes memory, not a span. The catch covers
        // VerifyElement and every helper too, so any exception becomes Malformed.
        try
        {
            using JsonDocument document = JsonDocument.Parse(utf8Json.ToArray(), _options);
            return VerifyElement(document.RootElement, keys, target, highestIssuedAt, now);
        }
        catch (Exception)
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.Malformed);
        }
    }

    /// <summary>
    /// Serializes every manifest member except the two signature members, with the purpose in
    /// its canonical position in ordinal key order.
    /// </summary>
    public static bool TryBuildSignedMessage(
        JsonElement manifest, [NotNullWhen(true)] out byte[]? message)
    {
        message = null;
        // Same shape preconditions as VerifyElement, so the method also refuses input that never
        // went through it.
        if (manifest.ValueKind != JsonValueKind.Object
            || manifest.HasDuplicateMembers()
            || manifest.TryGetProperty("purpose", out _))
        {
            return false;
        }

        var entries = new List<(string Name, string Token)>();
        foreach (JsonProperty member in manifest.EnumerateObject())
        {
            // Signatures cannot cover themselves, so both are skipped.
            if (member.NameEquals(SignatureMember) || member.NameEquals(MlDsaSignatureMember))
            {
                continue;
            }

            // A single non-ASCII name or an unencodable value fails the whole message.
            if (!member.Name.All(char.IsAscii)
                || !CanonicalJson.TryEncode(member.Value, out string token, out _))
            {
                return false;
            }

            entries.Add((member.Name, token));
        }

        // The purpose entry is added after the loop, so it appears exactly once and is placed by
        // the sort.
        var purposeToken = new StringBuilder();
        CanonicalJson.WriteString(purposeToken, Purpose);
        entries.Add(("purpose", purposeToken.ToString()));
        // Names are unique because duplicates were refused, so the ordinal sort never ties;
        // "platform" sorts before "purpose", which sorts before "releaseNotesUrl".
        entries.Sort(static (left, right) =>
            string.CompareOrdinal(left.Name, right.Name));

        // Written with no whitespace, e.g. {"arch":…,"channel":…}, names through WriteString and
        // values as the pre-encoded tokens.
        var payload = new StringBuilder();
        payload.Append('{');
        for (int index = 0; index < entries.Count; index++)
        {
            if (index > 0)
            {
                payload.Append(',');
            }

            CanonicalJson.WriteString(payload, entries[index].Name);
            payload.Append(':').Append(entries[index].Token);
        }

        payload.Append('}');
        // These UTF-8 bytes are what both signatures are checked against.
        message = Encoding.UTF8.GetBytes(payload.ToString());
        return true;
    }

    private static UpdateManifestVerification VerifyElement(
        JsonElement root,
        IReadOnlyList<UpdateSigningKey> keys,
        UpdateTarget target,
        DateTimeOffset? highestIssuedAt,
        DateTimeOffset now)
    {
        // Order matters: shape problems report Malformed before unknown names report
        // UnknownMember.
        if (root.ValueKind != JsonValueKind.Object
            || root.HasDuplicateMembers()
            || root.TryGetProperty("purpose", out _))
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.Malformed);
        }

        if (root.EnumerateObject().Any(member => !_knownMembers.Contains(member.Name)))
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.UnknownMember);
        }

        if (!Fields.TryRead(root, out Fields? fields))
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.Malformed);
        }

        // Ordinal KeyId match; if the list holds two keys with the same id, the first wins.
        UpdateSigningKey? key = keys.FirstOrDefault(candidate =>
            string.Equals(candidate.KeyId, fields.KeyId, StringComparison.Ordinal));
        if (key is null)
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.UnknownKey);
        }

        // Signatures are checked before target, version, URL, digest and date checks, so those
        // later rejections are only reported for signed content.
        if (!TryBuildSignedMessage(root, out byte[]? message)
            || !HasBothValidSignatures(key, message, fields))
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.InvalidSignature);
        }

        // Platform, then architecture, then channel; the first mismatch is the one reported.
        UpdateManifestRejection targetRejection = CheckTarget(fields, target);
        if (targetRejection != UpdateManifestRejection.None)
        {
            return UpdateManifestVerification.Rejected(targetRejection);
        }

        if (!SemanticVersion.TryParse(fields.Version, out SemanticVersion version))
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.InvalidVersion);
        }

        SemanticVersion? minimum = null;
        // Absent or null minimumVersion leaves minimum null; a present unparsable one is
        // InvalidVersion.
        if (fields.MinimumVersion is not null
            && !SemanticVersion.TryParse(fields.MinimumVersion, out minimum))
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.InvalidVersion);
        }

        if (!UpdateUrls.TryParseHttps(fields.Url, out Uri? packageUrl))
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.InvalidUrl);
        }

        // Only the package URL and the artifact signature URL are checked against the allowed
        // hosts; the release notes URL just has to parse as https.
        if (!UpdateUrls.IsHostAllowed(packageUrl, target.AllowedHosts))
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.HostNotAllowed);
        }

        Uri? releaseNotesUrl = null;
        if (fields.ReleaseNotesUrl is not null
            && !UpdateUrls.TryParseHttps(fields.ReleaseNotesUrl, out releaseNotesUrl))
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.InvalidUrl);
        }

        Uri? artifactSignatureUrl = null;
        if (fields.ArtifactSignatureUrl is not null)
        {
            // Either a bad parse or a disallowed host here yields InvalidUrl, not HostNotAllowed.
            if (!UpdateUrls.TryParseHttps(fields.ArtifactSignatureUrl, out artifactSignatureUrl)
                || !UpdateUrls.IsHostAllowed(artifactSignatureUrl, target.AllowedHosts))
            {
                return UpdateManifestVerification.Rejected(UpdateManifestRejection.InvalidUrl);
            }
        }

        // Exactly 64 lowercase hex characters; an uppercase 'A' gives InvalidDigest.
        if (fields.Sha256.Length != 64
            || !fields.Sha256.All(static character =>
                char.IsAsciiDigit(character) || character is >= 'a' and <= 'f'))
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.InvalidDigest);
        }

        // Zero passes Fields.TryRead and is rejected here as InvalidSize.
        if (fields.SizeBytes is < 1 or > MaxPackageBytes)
        {
            return UpdateManifestVerification.Rejected(UpdateManifestRejection.InvalidSize);
        }

        // Dates are checked last, after every structural and signature check.
        UpdateManifestRejection dateRejection =
            CheckDates(fields, highestIssuedAt, now, out DateTimeOffset issuedAt, out DateTimeOffset expiresAt);
        if (dateRejection != UpdateManifestRejection.None)
        {
            return UpdateManifestVerification.Rejected(dateRejection);
        }

        var manifest = new UpdateManifest(
            version,
            fields.Platform,
            fields.Architecture,
            fields.Channel,
            packageUrl,
            fields.Sha256,
            fields.SizeBytes,
            minimum,
            fields.Mandatory,
            issuedAt,
            expiresAt,
            releaseNotesUrl,
            fields.KeyId)
        {
            ArtifactSignatureUrl = artifactSignatureUrl,
        };
        // An equal or lower version is still Verified, with NotNewer as its code, so callers must
        // inspect that code before installing.
        return UpdateManifestVerification.Verified(
            manifest,
            version > target.InstalledVersion
                ? UpdateManifestRejection.None
                : UpdateManifestRejection.NotNewer);
    }

    /// <summary>
    /// The non-short-circuit &amp; means the ML-DSA check runs even when Ed25519 fails; both must
    /// pass for true.
    /// </summary>
    private static bool HasBothValidSignatures(
        UpdateSigningKey key, byte[] message, Fields fields)
    {
        bool ed25519Valid =
            SignatureEncoding.TryDecodeCanonical(fields.Signature, Ed25519Verifier.SignatureLength, out byte[] classical)
            && Ed25519Verifier.Verify(key.Ed25519PublicKey, message, classical);
        bool mlDsaValid =
            SignatureEncoding.TryDecodeCanonical(
                fields.SignatureMlDsa, MlDsa87Verifier.SignatureLength, out byte[] postQuantum)
            && MlDsa87Verifier.Verify(key.MlDsaSubjectPublicKeyInfo, message, postQuantum);
        return ed25519Valid & mlDsaValid;
    }

    /// <summary>
    /// Comparisons are ordinal, so "x64" and "X64" differ.
    /// </summary>
    private static UpdateManifestRejection CheckTarget(Fields fields, UpdateTarget target)
    {
        if (!string.Equals(fields.Platform, target.Platform, StringComparison.Ordinal))
        {
            return UpdateManifestRejection.WrongPlatform;
        }

        if (!string.Equals(fields.Architecture, target.Architecture, StringComparison.Ordinal))
        {
            return UpdateManifestRejection.WrongArchitecture;
        }

        return string.Equals(fields.Channel, target.Channel, StringComparison.Ordinal)
            ? UpdateManifestRejection.None
            : UpdateManifestRejection.WrongChannel;
    }

    private static UpdateManifestRejection CheckDates(
        Fields fields,
        DateTimeOffset? highestIssuedAt,
        DateTimeOffset now,
        out DateTimeOffset issuedAt,
        out DateTimeOffset expiresAt)
    {
        // Preset because a failed first TryParse skips the second, and the out parameter must
        // still be assigned.
        expiresAt = default;
        if (!SignedDate.TryParse(fields.IssuedAt, out issuedAt)
            || !SignedDate.TryParse(fields.ExpiresAt, out expiresAt))
        {
            return UpdateManifestRejection.InvalidDate;
        }

        // Issued day 1 at 10:00 and expiring day 8 at 10:00 gives exactly seven days and passes;
        // equal times give zero and are InvalidLifetime.
        TimeSpan lifetime = expiresAt - issuedAt;
        if (lifetime <= TimeSpan.Zero || lifetime > MaxLifetime)
        {
            return UpdateManifestRejection.InvalidLifetime;
        }

        // With issuedAt 12:00, now 11:56 passes and now 11:54 is NotYetValid.
        if (now < issuedAt - ClockTolerance)
        {
            return UpdateManifestRejection.NotYetValid;
        }

        // now equal to expiresAt is still accepted.
        if (now > expiresAt)
        {
            return UpdateManifestRejection.Expired;
        }

        // Only a strictly earlier issuedAt is RolledBack; an equal one passes, and a null
        // highestIssuedAt skips the check.
        return highestIssuedAt is not null && issuedAt < highestIssuedAt
            ? UpdateManifestRejection.RolledBack
            : UpdateManifestRejection.None;
    }

    /// <summary>
    /// Holds raw strings; versions, URLs and dates are parsed later in VerifyElement, where each
    /// failure gets its own rejection code.
    /// </summary>
    private sealed record Fields(
        string Version,
        string Platform,
        string Architecture,
        string Channel,
        string Url,
        string Sha256,
        long SizeBytes,
        string? MinimumVersion,
        bool Mandatory,
        string IssuedAt,
        string ExpiresAt,
        string? ReleaseNotesUrl,
        string KeyId,
        string Signature,
        string SignatureMlDsa)
    {
        /// <summary>
        /// Kept outside the positional parameters and set through init.
        /// </summary>
        public string? ArtifactSignatureUrl { get; init; }

        public static bool TryRead(JsonElement root, [NotNullWhen(true)] out Fields? fields)
        {
            fields = null;
            Dictionary<string, string> strings = new(StringComparer.Ordinal);
            foreach (string name in _requiredStrings)
            {
                if (!root.TryGetString(name, out string value))
                {
                    return false;
                }

                strings[name] = value;
            }

            // sizeBytes must be a JSON number whose raw text has no '.', exponent or '-': 1024
            // passes, while 1024.0, 1e3, -5 and -0 all fail as Malformed.
            if (!root.TryGetProperty("sizeBytes", out JsonElement size)
                || size.ValueKind != JsonValueKind.Number
                || size.GetRawText().AsSpan().IndexOfAny(".eE-") >= 0
                || !size.TryGetInt64(out long sizeBytes))
            {
                return false;
            }

            // Only the literals true or false are accepted; a string "true" fails.
            if (!root.TryGetProperty("mandatory", out JsonElement mandatory)
                || mandatory.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            {
                return false;
            }

            // Optional members may be absent or null, but a present non-string value fails the
            // whole read.
            if (!TryGetOptionalString(root, "minimumVersion", out string? minimum)
                || !TryGetOptionalString(root, "releaseNotesUrl", out string? notes)
                || !TryGetOptionalString(root, "artifactSignatureUrl", out string? artifactSignature))
            {
                return false;
            }

            fields = new Fields(
                strings["version"],
                strings["platform"],
                strings["arch"],
                strings["channel"],
                strings["url"],
                strings["sha256"],
                sizeBytes,
                minimum,
                mandatory.GetBoolean(),
                strings["issuedAt"],
                strings["expiresAt"],
                notes,
                strings["keyId"],
                strings[SignatureMember],
                strings[MlDsaSignatureMember])
            {
                ArtifactSignatureUrl = artifactSignature,
            };
            return true;
        }

        private static bool TryGetOptionalString(
            JsonElement root, string name, out string? value)
        {
            value = null;
            if (!root.TryGetProperty(name, out JsonElement element)
                || element.ValueKind == JsonValueKind.Null)
            {
                // Absent and null are treated alike: success with a null value.
                return true;
            }

            // Present and non-null, the member must be a string for this to succeed.
            return root.TryGetString(name, out value);
        }
    }
}
