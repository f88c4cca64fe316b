/*
 * Turns a packager project into a protected file and back again. Saving trims history, writes the
 * project as UTF-8 JSON with its policy embedded as a JSON element, passes that JSON to the
 * protector, and puts a magic tag and a one-byte format version in front of the result. Loading
 * checks the size, tag and format byte, unprotects the payload, and reads the JSON "version"
 * before choosing a record shape. It then re-parses the embedded policy, clears legacy activation
 * keys, and checks bounds and uniqueness across tunnels, devices and publications. Most load
 * failures come back as a failed result with one issue code instead of an exception.
 */
using System.Buffers;
using System.Text.Json;
using ZalvaRa.Core.Activation;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Packaging.Projects;

/// <summary>
/// Reads and writes the protected <c>.vpncproj</c> file.
///
/// The file is the header followed by whatever the protector returned. The
/// header carries a format version, so a file written in another format is
/// rejected instead of half-read.
/// </summary>
public static class ProjectSerializer
{
    public const string Extension = ".vpncproj";

    /// <summary>
    /// 16 MiB (16,777,216 bytes), checked against the whole file including its header, both when
    /// writing and when reading.
    /// </summary>
    public const int MaxFileBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Byte written right after the magic tag; it versions the outer file layout, separately from
    /// the "version" property inside the JSON.
    /// </summary>
    public const byte FormatVersion = 1;

    /// <summary>
    /// Seven ASCII bytes, so the format byte sits at index 7 and the protected payload starts at
    /// index 8.
    /// </summary>
    static ReadOnlySpan<byte> Magic => "VPNCPRJ"u8;

    public static byte[] Serialize(PackagerProject project, IProjectProtector protector)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(protector);

        // Trimming happens before the JSON is produced, so the saved file never holds the
        // untrimmed history; loading trims again.
        project.TrimHistory();

        // ToJson also overwrites project.PolicyDocument, so saving changes the project object as
        // well.
        var json = ToJson(project);

        try
        {
            var protected_ = protector.Protect(json);

            // Layout is tag, one format byte, then payload; for example, a 100-byte protected
            // payload gives a 108-byte file.
            var file = new byte[Magic.Length + 1 + protected_.Length];

            Magic.CopyTo(file);

            file[Magic.Length] = FormatVersion;

            protected_.CopyTo(file, Magic.Length + 1);

            // The limit can only be checked after protection, because the protector's output
            // decides the file size; going over it throws instead of returning a result.
            if (file.Length > MaxFileBytes)
            {
                throw new InvalidOperationException(
                    $"The project is larger than {MaxFileBytes} bytes.");
            }

            return file;
        }
        finally
        {
            // Runs whether protection succeeds or throws, clearing the plaintext JSON from this
            // buffer.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(json);
        }
    }

    public static PackagingResult<PackagerProject> Deserialize(
        ReadOnlySpan<byte> file,
        IProjectProtector protector)
    {
        ArgumentNullException.ThrowIfNull(protector);

        // Checked before any parsing, using the same limit that Serialize applies.
        if (file.Length > MaxFileBytes)
        {
            return Fail("Project_TooLarge");
        }

        // Requiring more bytes than the tag guarantees the format byte exists; a file made of
        // exactly the seven tag bytes is reported as not a project.
        if (file.Length <= Magic.Length || !file.StartsWith(Magic))
        {
            return Fail("Project_NotAProject");
        }

        if (file[Magic.Length] != FormatVersion)
        {
            return Fail("Project_VersionUnsupported");
        }

        byte[] json;

        try
        {
            // Only CryptographicException becomes Project_Unreadable; any other exception from the
            // protector reaches the caller.
            json = protector.Unprotect(file.Slice(Magic.Length + 1));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return Fail("Project_Unreadable");
        }

        try
        {
            return FromJson(json);
        }
        finally
        {
            // Cleared after FromJson has built the project, on success and failure alike.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(json);
        }
    }

    internal static byte[] ToJson(PackagerProject project)
    {
        // Keep the policy in the project as a parsed JSON document of its
        // serialized form.
        using var canonical = JsonDocument.Parse(TunnelPolicyParser.Serialize(project.Policy));

        // Clone is needed because the JsonDocument is disposed when this method returns, which
        // would make a plain RootElement unusable.
        project.PolicyDocument = canonical.RootElement.Clone();

        // Writing uses the Compact context, while FromJson reads with the Default context.
        return JsonSerializer.SerializeToUtf8Bytes(project, ProjectJsonContext.Compact.PackagerProject);
    }

    internal static PackagingResult<PackagerProject> FromJson(ReadOnlySpan<byte> json)
    {
        // Read the version before deserialising, so that a file of another
        // version never reaches a record shape it was not written for.
        PackagerProject? project;

        try
        {
            // ReadVersion runs inside the try, so a JsonException from malformed or too deeply
            // nested JSON becomes Project_Invalid.
            var version = ReadVersion(json);

            switch (version)
            {
                case 1:
                    // A version 1 document is read into its own record and converted with
                    // ToProject; the converted project must still pass the version 2 check below.
                    project = JsonSerializer.Deserialize(json, ProjectJsonContext.Default.ProjectDocumentV1)?.ToProject();
                    break;

                case 2:
                    project = JsonSerializer.Deserialize(json, ProjectJsonContext.Default.PackagerProject);
                    break;

                default:
                    // No readable version gives Project_Invalid, while a readable but unknown
                    // number, say 3, gives Project_VersionUnsupported.
                    return Fail(version is null ? "Project_Invalid" : "Project_VersionUnsupported");
            }
        }
        catch (Exception exception) when (
            exception is JsonException or NotSupportedException or InvalidOperationException
                       or FormatException or ArgumentException)
        {
            // Exceptions of any type not listed in the filter are not caught here and propagate.
            return Fail("Project_Invalid");
        }

        if (project is null)
        {
            return Fail("Project_Invalid");
        }

        // Whichever branch built the project, it must now report version 2.
        if (project.Version is not 2)
        {
            return Fail("Project_VersionUnsupported");
        }

        // The policy is rebuilt from the embedded JSON element, so Policy is only set once that
        // element parses.
        var policy = TunnelPolicyParser.Parse(project.PolicyDocument);

        if (!policy.Succeeded)
        {
            return Fail("Project_PolicyInvalid");
        }

        project.Policy = policy.Policy;

        // Runs after the policy is restored and before the checks below, so IsConsistent sees only
        // the trimmed history.
        project.TrimHistory();

        // An install key field that holds a legacy activation key is cleared
        // rather than rejecting the whole project; the count is kept so the
        // loader can report it.
        project.LegacyInstallKeysCleared = ClearLegacyInstallKeys(project);

        // Legacy keys were cleared just before this, so they do not fail the canonical install key
        // check inside IsConsistent.
        return IsConsistent(project) ? PackagingResult.Success(project) : Fail("Project_Invalid");
    }

    static int? ReadVersion(ReadOnlySpan<byte> json)
    {
        // MaxDepth 16 bounds nesting during this scan; deeper JSON makes Read or Skip throw a
        // JsonException.
        var reader = new Utf8JsonReader(
            json,
            new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 16
            });

        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            return null;
        }

        // Walks only the top-level properties, in order; the name match against "version" is exact
        // and case-sensitive.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            bool isVersion = reader.ValueTextEquals("version"u8);

            if (!reader.Read())
            {
                return null;
            }

            if (isVersion)
            {
                // The first top-level "version" decides the result: the string "2" or the number
                // 2.5 both yield null.
                return reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int v)
                    ? v
                    : null;
            }

            // Skip moves past the whole value, so nested objects and arrays are never searched for
            // a version.
            reader.Skip();
        }

        // Reached when the object ends, or the input runs out, with no top-level "version".
        return null;
    }

    /// <summary>
    /// Clears every device install key that is in fact a legacy activation
    /// key in its canonical form, and returns how many were cleared.
    /// </summary>
    private static int ClearLegacyInstallKeys(PackagerProject project)
    {
        int cleared = 0;

        foreach (var device in project.Devices)
        {
            // Only a key whose canonical form matches the stored text exactly is cleared;
            // spellings that parse but differ are left in place.
            if (ActivationKey.TryParse(device.InstallKey, out var key)
                && string.Equals(key.ToCanonicalString(), device.InstallKey, StringComparison.Ordinal))
            {
                device.InstallKey = null;
                cleared++;
            }
        }

        return cleared;
    }

    static bool IsConsistent(PackagerProject project)
    {
        // Bounds: the name is 1 to 128 characters, the issuer at most 128, the id is non-empty,
        // there are at most 1000 devices, and there are 1 to 16 tunnels.
        if (project.Name.Length is > 128 or 0
            || project.Issuer.Length > 128
            || project.Id == Guid.Empty
            || project.LastSerial is < 1
            || project.Devices.Count > 1000
            || !TunnelSelections.IsKnown(project.TunnelSelection)
            || project.Tunnels.Count is > 16 or 0)
        {
            return false;
        }

        // Collected first so that device tunnel assignments and exclusions can be checked against
        // the known tunnel ids.
        var tunnelIds = new HashSet<Guid>();

        foreach (var tunnel in project.Tunnels)
        {
            // Each tunnel needs a non-empty id not seen before; a null excluded list passes, and
            // so does a missing router private key.
            if (tunnel.Id == Guid.Empty
                || !tunnelIds.Add(tunnel.Id)
                || tunnel.Pool.Excluded?.Length > 65536
                || !IsOptionalKey(tunnel.Template.RouterPrivateKey))
            {
                return false;
            }
        }

        var deviceIds = new HashSet<Guid>();
        // Names are compared without case, so "Laptop" and "laptop" on two devices make the
        // project inconsistent.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var device in project.Devices)
        {
            // An install key, when present, must parse and already be in canonical form; text that
            // parses but differs from its canonical string is rejected.
            if (!deviceIds.Add(device.Id)
                || device.Id == Guid.Empty
                || !Batch.DeviceNameRules.HasValidLength(device.Name)
                || Batch.DeviceNameRules.ContainsForbiddenCharacter(device.Name)
                || !names.Add(device.Name)
                || device.Architecture is not null && !Batch.DeviceArchitecture.TryParse(device.Architecture, out _)
                || !AreConsistent(device, tunnelIds)
                || device.InstallKey is not null
                && (!InstallKey.TryParse(device.InstallKey, out var diKey)
                || !string.Equals(diKey.ToCanonicalString(), device.InstallKey, StringComparison.Ordinal)))
            {
                return false;
            }
        }

        // A null destination id or null port passes these checks; a present port must be 1 to
        // 65535, and a present id must not be Guid.Empty.
        foreach (var publication in project.Publications)
        {
            // Every field paints straight into the device list afterwards, so
            // their bounds are checked here rather than at display time.
            if (publication.Action is not (PublicationRecord.ActionPublish
                                          or PublicationRecord.ActionWithdraw
                                          or PublicationRecord.ActionAbsent)
                || !ZalvaRa.Core.InstallKeys.InstallKeyDerivation.IsLocator(publication.FileId)
                || publication.Host.Length > PublicationRecord.MaxTextLength
                || publication.Folder.Length > PublicationRecord.MaxTextLength
                || publication.DeviceName.Length > 64
                || publication.DestinationId == Guid.Empty
                || publication.Port is < 1 or > 65535
                || publication.User is not null && !Publishing.RemotePaths.IsUser(publication.User))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Each assignment must name a known tunnel at most once per device, and any key it carries
    /// must be a valid tunnel key.
    /// </summary>
    static bool AreConsistent(ProjectDevice device, HashSet<Guid> tunnelIds)
    {
        var assigned = new HashSet<Guid>();

        foreach (var assignment in device.Tunnels)
        {
            if (!tunnelIds.Contains(assignment.TunnelId)
                || !assigned.Add(assignment.TunnelId)
                || !IsOptionalKey(assignment.PrivateKey)
                || !IsOptionalKey(assignment.PresharedKey)
                || !IsOptionalKey(assignment.PublicKey))
            {
                return false;
            }
        }

        var excluded = new HashSet<Guid>();

        // A null exclusion list passes; otherwise every id must be a known tunnel and appear only
        // once, so [A, A] fails.
        return device.ExcludedTunnels?.All(id => tunnelIds.Contains(id) && excluded.Add(id)) ?? true;
    }

    /// <summary>
    /// Null means the key is not set and is allowed; a non-null value must pass TunnelKey.IsValid.
    /// </summary>
    static bool IsOptionalKey(string? value) => value is null || ZalvaRa.Core.Crypto.TunnelKey.IsValid(value);

    /// <summary>
    /// Every failure carries exactly one issue, identified by its code.
    /// </summary>
    static PackagingResult<PackagerProject> Fail(string code) =>
        PackagingResult.Failure<PackagerProject>([PackagingIssue.Create(code)]);
}
