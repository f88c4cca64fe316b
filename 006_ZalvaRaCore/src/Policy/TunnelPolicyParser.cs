using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvaRa.Core.Policy.Json;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Core.Updates;

namespace ZalvaRa.Core.Policy;

/// <summary>
/// Reading and re-serialising the tunnel policy.
/// </summary>
public static class TunnelPolicyParser
{
    /// <summary>Largest policy the agent will read.</summary>
    public const int MaxBytes = 16 * 1024;

    /// <summary>Longest accepted <c>lockedTunnels</c> list.</summary>
    public const int MaxLockedTunnels = 64;

    /// <summary>
    /// The UTF-8 byte order mark, which Parse strips so that a file saved with one still
    /// deserialises.
    /// </summary>
    private static ReadOnlySpan<byte> Utf8Bom => [0xEF, 0xBB, 0xBF];

    /// <summary>Parses the verified policy bytes.</summary>
    public static TunnelPolicyParseResult Parse(ReadOnlySpan<byte> utf8Json)
    {
        // The limit is checked on the length as received, before the BOM is stripped, so a BOM
        // counts toward it: 16 * 1024 = 16384 bytes passes and 16385 fails.
        if (utf8Json.Length > MaxBytes)
        {
            return TunnelPolicyParseResult.Fail("policy_invalid", $"The policy is larger than {MaxBytes} bytes.");
        }
        // Only one leading BOM is removed; anything after it goes to the deserialiser unchanged.
        if (utf8Json.StartsWith(Utf8Bom))
        {
            utf8Json = utf8Json[Utf8Bom.Length..];
        }
        try
        {
            // A JSON literal null deserialises to a null document, which Validate reports as an
            // empty policy.
            var document = JsonSerializer.Deserialize<TunnelPolicyDocument>(utf8Json, PolicyJsonContext.Default.TunnelPolicyDocument);
            return Validate(document);
        }
        catch (Exception ex) when (IsJsonFailure(ex))
        {
            // Exceptions not matched by IsJsonFailure are not caught and reach the caller.
            return TunnelPolicyParseResult.Fail("policy_invalid", Describe(ex));
        }
    }

    /// <summary>Parses the <c>policy</c> claim already checked elsewhere.</summary>
    /// <remarks>Reads it in place and keeps no copy of the bytes.</remarks>
    public static TunnelPolicyParseResult Parse(JsonElement element)
    {
        // Rejecting non-objects first gives a specific message for arrays, strings or null, rather
        // than a deserialiser error or an empty-policy result.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return TunnelPolicyParseResult.Fail("policy_invalid", "The policy claim is not an object.");
        }
        try
        {
            var document = element.Deserialize(PolicyJsonContext.Default.TunnelPolicyDocument);
            return Validate(document);
        }
        catch (Exception ex) when (IsJsonFailure(ex))
        {
            return TunnelPolicyParseResult.Fail("policy_invalid", Describe(ex));
        }
    }

    /// <summary>Serialises a policy to UTF-8 JSON.</summary>
    public static byte[] Serialize(TunnelPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // The same generated context as Parse, so property names and shapes match what Parse
        // reads.
        return JsonSerializer.SerializeToUtf8Bytes(ToDocument(policy), PolicyJsonContext.Default.TunnelPolicyDocument);
    }

    /// <summary>
    /// Emits the claim shape so <see cref="Parse(JsonElement)"/> reads it back without
    /// re-encoding.
    /// </summary>
    internal static JsonElement ToElement(TunnelPolicy policy)
        => JsonSerializer.SerializeToElement(ToDocument(policy), PolicyJsonContext.Default.TunnelPolicyDocument);

    /// <summary>
    /// Version is always written as 1, the only version Validate accepts. The `is not "everyone"
    /// and var` patterns bind the audience only when it differs from "everyone" and otherwise pass
    /// null to WithProfileUpdate and WithDiagnostics. The locked names are copied into a new
    /// collection.
    /// </summary>
    private static TunnelPolicyDocument ToDocument(TunnelPolicy policy)
        => new TunnelPolicyDocument
        {
            Version = 1,
            RefreshMinutes = policy.RefreshMinutes,
            Tunnels = new TunnelRulesDocument
            {
                Add = policy.AudienceOf("add"),
                Edit = policy.AudienceOf("edit"),
                Delete = policy.AudienceOf("delete"),
                Import = policy.AudienceOf("import"),
                Connect = policy.AudienceOf("connect"),
                Disconnect = policy.AudienceOf("disconnect"),
                ViewDetails = policy.AudienceOf("viewDetails"),
            }.WithProfileUpdate(policy.AudienceOf("profileUpdate") is not "everyone"
                and var profileUpdate
                    ? profileUpdate
                    : null).WithDiagnostics(policy.AudienceOf("diagnostics") is not "everyone"
                        and var diagnostics
                            ? diagnostics
                            : null),
            LockedTunnels = [.. policy.LockedTunnels],
            Updates = new UpdatesDocument
            {
                Channel = policy.Updates.Channel,
                CheckIntervalHours = policy.Updates.CheckIntervalHours,
                DeferHours = policy.Updates.DeferHours,
                MandatoryNoticeMinutes = policy.Updates.MandatoryNoticeMinutes,
            },
        }.WithInstallation(policy.Installation.IsEmpty ? null : ToDocument(policy.Installation))
            .WithMultisite(policy.MultiSite ? true : null);

    /// <summary>
    /// Each option is assigned only when set, because the InstallationDocument setters pass every
    /// value through Required.NotNull.
    /// </summary>
    private static InstallationDocument ToDocument(InstallationPolicy installation)
    {
        var document = new InstallationDocument();
        if (installation.Autostart is { } autostart)
        {
            document.Autostart = ToDocument(autostart);
        }
        if (installation.DesktopShortcut is { } desktopShortcut)
        {
            document.DesktopShortcut = ToDocument(desktopShortcut);
        }
        if (installation.KeepTunnelsOnUninstall is { } keepTunnelsOnUninstall)
        {
            document.KeepTunnelsOnUninstall = ToDocument(keepTunnelsOnUninstall);
        }
        if (installation.CaChain is { } caChain)
        {
            document.CaChain = caChain;
        }
        return document;
    }

    /// <summary>
    /// Forced is always written, including false, so a serialised option states it explicitly.
    /// </summary>
    private static InstallOptionDocument ToDocument(InstallOption option)
        => new()
        {
            Value = option.Value,
            Forced = option.Forced,
        };

    /// <summary>Reads the installation defaults from a deserialised document.</summary>
    private static bool TryReadInstallation(InstallationDocument? document, out InstallationPolicy installation, out string? error)
    {
        // The outputs are set before any return, so an absent block yields
        // InstallationPolicy.Empty with no error.
        installation = InstallationPolicy.Empty;
        error = null;
        if (document is null)
        {
            return true;
        }
        // The caChain value must match an entry in CaChainModes.All exactly, since the comparison
        // is ordinal and case-sensitive.
        if (document.CaChain is { } caChain && !CaChainModes.All.Contains(caChain, StringComparer.Ordinal))
        {
            error = $"installation.caChain must be one of {string.Join(", ", CaChainModes.All)}.";
            return false;
        }
        // ToOption leaves absent options null and turns an absent forced into false.
        installation = new InstallationPolicy
        {
            Autostart = ToOption(document.Autostart),
            DesktopShortcut = ToOption(document.DesktopShortcut),
            KeepTunnelsOnUninstall = ToOption(document.KeepTunnelsOnUninstall),
            CaChain = document.CaChain,
        };
        return true;
    }

    /// <summary>Reads installation defaults from the <c>installation</c> claim already checked elsewhere.</summary>
    internal static bool TryParseInstallation(JsonElement element, out InstallationPolicy installation, out string? error)
    {
        installation = InstallationPolicy.Empty;
        // A non-object is refused before deserialising, so the caller gets a clear message rather
        // than a null document.
        if (element.ValueKind != JsonValueKind.Object)
        {
            error = "installation is not an object.";
            return false;
        }
        try
        {
            var document = element.Deserialize(PolicyJsonContext.Default.InstallationDocument);
            return TryReadInstallation(document, out installation, out error);
        }
        catch (Exception ex) when (IsJsonFailure(ex))
        {
            // Describe includes the JSON path when the exception carries one, for example an
            // unknown key, which these documents disallow.
            error = Describe(ex);
            return false;
        }
    }

    /// <summary>Emits installation defaults in exactly the shape <see cref="TryParseInstallation"/> reads.</summary>
    internal static JsonElement ToElement(InstallationPolicy installation)
        => JsonSerializer.SerializeToElement(ToDocument(installation), PolicyJsonContext.Default.InstallationDocument);

    /// <summary>Checks the rules that the schema can't express.</summary>
    private static TunnelPolicyParseResult Validate(TunnelPolicyDocument? document)
    {
        // Reached when the JSON is the literal null.
        if (document is null)
        {
            return TunnelPolicyParseResult.Fail("policy_invalid", "The policy is empty.");
        }
        if (document.Version != 1)
        {
            return TunnelPolicyParseResult.Fail("policy_invalid", "Unsupported policy version (expected 1).");
        }
        // An absent refreshMinutes becomes 60. The accepted range is 5 to 1440 inclusive, so 4
        // fails and 5 passes.
        var refreshMinutes = document.RefreshMinutes ?? 60;
        if (refreshMinutes is < 5 or > 1440)
        {
            return TunnelPolicyParseResult.Fail("policy_invalid", "refreshMinutes must be between 5 and 1440.");
        }
        var rulesDocument = document.Tunnels;
        var rules = new Dictionary<string, string>(StringComparer.Ordinal);
        // Every one of the nine rule keys ends up in the dictionary. An absent key takes
        // TunnelPolicy.Default's audience and a present one must match PolicyAudiences.All
        // ordinally. The first invalid rule, in this order, is the one reported.
        foreach (var (rule, value) in new[]
        {
            ("add", rulesDocument?.Add),
            ("edit", rulesDocument?.Edit),
            ("delete", rulesDocument?.Delete),
            ("import", rulesDocument?.Import),
            ("connect", rulesDocument?.Connect),
            ("disconnect", rulesDocument?.Disconnect),
            ("viewDetails", rulesDocument?.ViewDetails),
            ("profileUpdate", rulesDocument?.ProfileUpdate),
            ("diagnostics", rulesDocument?.Diagnostics),
        })
        {
            if (value is null)
            {
                rules[rule] = TunnelPolicy.Default.AudienceOf(rule);
                continue;
            }
            if (!PolicyAudiences.All.Contains(value, StringComparer.Ordinal))
            {
                return TunnelPolicyParseResult.Fail("policy_invalid", $"tunnels.{rule} must be one of {string.Join(", ", PolicyAudiences.All)}.");
            }
            rules[rule] = value;
        }
        // An absent list is treated as empty. The count is checked before any entry, so at most 64
        // entries are ever examined.
        var lockedDocument = document.LockedTunnels ?? [];
        if (lockedDocument.Count > MaxLockedTunnels)
        {
            return TunnelPolicyParseResult.Fail("policy_invalid", $"lockedTunnels has more than {MaxLockedTunnels} entries.");
        }
        var locked = new List<string>(lockedDocument.Count);
        for (var i = 0; i < lockedDocument.Count; i++)
        {
            var raw = lockedDocument[i];
            // An entry passes if either name validator accepts it. The index in the message is
            // zero-based.
            if (raw is null || (!TunnelName.IsValid(raw) && !TunnelDisplayName.IsValid(raw)))
            {
                return TunnelPolicyParseResult.Fail("policy_invalid", $"lockedTunnels[{i}] is not a valid tunnel name.");
            }
            // Names are stored normalised and compared with AreSame against earlier entries. When
            // two entries clash, the later index is reported: ["a", "a"] fails at
            // lockedTunnels[1].
            var name = TunnelDisplayName.Normalize(raw);
            if (locked.Any(existing => TunnelDisplayName.AreSame(existing, name)))
            {
                return TunnelPolicyParseResult.Fail("policy_invalid", $"lockedTunnels[{i}] is a duplicate.");
            }
            locked.Add(name);
        }
        // Updates are checked before installation, so only the first failing block's message is
        // returned.
        if (!TryReadUpdates(document.Updates, out var updates, out var updatesError))
        {
            return TunnelPolicyParseResult.Fail("policy_invalid", updatesError);
        }
        if (!TryReadInstallation(document.Installation, out var installation, out var installationError))
        {
            return TunnelPolicyParseResult.Fail("policy_invalid", installationError);
        }
        // An absent multisite flag means false.
        return new(new TunnelPolicy
        {
            Rules = rules,
            LockedTunnels = locked,
            RefreshMinutes = refreshMinutes,
            Updates = updates,
            Installation = installation,
            MultiSite = document.Multisite ?? false,
        }, null, null);
    }

    /// <summary>Reads the updates block against <see cref="UpdatePolicy"/>'s limits.</summary>
    private static bool TryReadUpdates(UpdatesDocument? document, [NotNullWhen(true)] out UpdatePolicy? updates, [NotNullWhen(false)] out string? error)
    {
        updates = null;
        error = null;
        // Each absent field takes its default before the range checks: channel "stable", check
        // interval 6 h, defer 24 h, notice 15 min.
        var channel = document?.Channel ?? "stable";
        var checkInterval = document?.CheckIntervalHours ?? UpdatePolicy.DefaultCheckIntervalHours;
        var defer = document?.DeferHours ?? UpdatePolicy.DefaultDeferHours;
        var notice = document?.MandatoryNoticeMinutes ?? UpdatePolicy.DefaultMandatoryNoticeMinutes;
        // The else-if chain reports only the first failing field. With the UpdatePolicy limits,
        // checkIntervalHours 0 or 25 fails, deferHours 72 passes and 73 fails, and
        // mandatoryNoticeMinutes 61 fails.
        if (!UpdateChannels.IsKnown(channel))
        {
            error = $"updates.channel must be one of {string.Join(", ", UpdateChannels.All)}.";
        }
        else if (checkInterval is < UpdatePolicy.MinCheckIntervalHours or > UpdatePolicy.MaxCheckIntervalHours)
        {
            error = $"updates.checkIntervalHours must be between {UpdatePolicy.MinCheckIntervalHours} and {UpdatePolicy.MaxCheckIntervalHours}.";
        }
        else if (defer is < UpdatePolicy.MinDeferHours or > UpdatePolicy.MaxDeferHours)
        {
            error = $"updates.deferHours must be between {UpdatePolicy.MinDeferHours} and {UpdatePolicy.MaxDeferHours}.";
        }
        else if (notice is < UpdatePolicy.MinMandatoryNoticeMinutes or > UpdatePolicy.MaxMandatoryNoticeMinutes)
        {
            error = $"updates.mandatoryNoticeMinutes must be between {UpdatePolicy.MinMandatoryNoticeMinutes} and {UpdatePolicy.MaxMandatoryNoticeMinutes}.";
        }
        // On failure updates stays null, which matches the NotNullWhen contract on both out
        // parameters.
        if (error is not null)
        {
            return false;
        }
        updates = new UpdatePolicy
        {
            Channel = channel,
            CheckIntervalHours = checkInterval,
            DeferHours = defer,
            MandatoryNoticeMinutes = notice,
        };
        return true;
    }

    /// <summary>
    /// Failures that are reported as an invalid policy instead of being rethrown.
    /// </summary>
    private static bool IsJsonFailure(Exception exception)
        => exception is JsonException
            or NotSupportedException
            or InvalidOperationException
            or FormatException
            or ArgumentException;

    /// <summary>Names the offending JSON path when it is known.</summary>
    private static string Describe(Exception exception)
        => exception is JsonException jsonException && jsonException.Path is { } path
            ? $"Invalid JSON or unknown key at {path}."
            : "Invalid JSON.";

    /// <summary>
    /// An absent forced flag becomes false, so a build may override the value. An absent option
    /// stays null so the build's own rule decides.
    /// </summary>
    internal static InstallOption? ToOption(InstallOptionDocument? option)
        => option is null ? null : new(option.Value, option.Forced ?? false);
}
