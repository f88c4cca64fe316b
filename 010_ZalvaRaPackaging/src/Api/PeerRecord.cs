/*
 * A JSON data record for one peer, read and written with System.Text.Json under the camel-case
 * names in its attributes. All public properties are init-only and nullable except Id, so the
 * record does not change after it is built. The internal InstallKey and Link still go through JSON
 * because they carry JsonInclude. ToString prints only four non-secret fields, and WithoutSecrets
 * gives a copy that keeps everything except those two secrets.
 */
using System;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

/// <remarks>
/// Carries cleartext secrets (<see cref="InstallKey"/>, <see cref="Link"/>). Never log this record
/// or call <see cref="ToString"/> on it from diagnostic paths — the override below
/// exists to keep stray <c>$"..."</c> interpolations from leaking those fields,
/// not to imply the record is otherwise safe to print.
/// </remarks>
public sealed class PeerRecord
{
    [JsonPropertyName("id")] public Guid Id { get; init; }
    [JsonPropertyName("subjectSource")] public string? SubjectSource { get; init; }
    [JsonPropertyName("subjectId")] public string? SubjectId { get; init; }
    [JsonPropertyName("objectGuid")] public string? ObjectGuid { get; init; }
    [JsonPropertyName("upn")] public string? Upn { get; init; }
    [JsonPropertyName("device")] public string? Device { get; init; }
    [JsonPropertyName("profile")] public string? Profile { get; init; }
    [JsonPropertyName("platform")] public string? Platform { get; init; }
    [JsonPropertyName("ip")] public string? Ip { get; init; }
    [JsonPropertyName("status")] public string? Status { get; init; }
    [JsonPropertyName("createdAt")] public DateTimeOffset? CreatedAt { get; init; }
    [JsonPropertyName("createdBy")] public string? CreatedBy { get; init; }
    [JsonPropertyName("revokedAt")] public DateTimeOffset? RevokedAt { get; init; }
    [JsonPropertyName("serial")] public long? Serial { get; init; }
    [JsonPropertyName("publishedAt")] public DateTimeOffset? PublishedAt { get; init; }
    [JsonPropertyName("linkExpiresAt")] public DateTimeOffset? LinkExpiresAt { get; init; }
    [JsonPropertyName("installKeyAvailable")] public bool? InstallKeyAvailable { get; init; }
    [JsonPropertyName("installKeyStatus")] public string? InstallKeyStatus { get; init; }
    [JsonPropertyName("installKeyExpiresAt")] public DateTimeOffset? InstallKeyExpiresAt { get; init; }
    [JsonPropertyName("installKeyUsedAt")] public DateTimeOffset? InstallKeyUsedAt { get; init; }
    [JsonPropertyName("suspendedAt")] public DateTimeOffset? SuspendedAt { get; init; }
    [JsonPropertyName("welcome")] public WelcomeData? Welcome { get; init; }
    [JsonPropertyName("installRights")] public EffectiveInstallRights? InstallRights { get; init; }
    [JsonPropertyName("installBundleId")] public Guid? InstallBundleId { get; init; }
    /// <summary>
    /// System.Text.Json skips non-public properties unless JsonInclude is set, so removing the
    /// attribute would silently drop the secret from both reading and writing.
    /// </summary>
    [JsonPropertyName("installKey")]
    [JsonInclude]
    internal string? InstallKey { get; init; }
    [JsonPropertyName("link")]
    [JsonInclude]
    internal string? Link { get; init; }

    /// <summary>
    /// The secret-free summary of this record, without enumerating the secret
    /// fields: adding one must never require remembering to hide it here.
    /// </summary>
    public override string ToString()
    {
        // The doubled braces are escaped literal braces, so the output looks like "PeerRecord { Id
        // = …, Status = …, Profile = …, Platform = … }"; a null field prints as empty text.
        return $"PeerRecord {{ Id = {Id}, Status = {Status}, Profile = {Profile}, Platform = {Platform} }}";
    }

    /// <summary>
    /// Builds a copy with InstallKey and Link left at their default of null; every other property
    /// is carried over.
    /// </summary>
    internal PeerRecord WithoutSecrets()
    {
        // When neither secret is set, the same instance comes back rather than a copy, so callers
        // cannot rely on getting a distinct object.
        if (InstallKey is null && Link is null)
            return this;
        // Each property is copied by hand, so a property added to the class must also be added
        // here, or it will come back null in the stripped copy.
        return new PeerRecord
        {
            Id = Id,
            SubjectSource = SubjectSource,
            SubjectId = SubjectId,
            ObjectGuid = ObjectGuid,
            Upn = Upn,
            Device = Device,
            Profile = Profile,
            Platform = Platform,
            Ip = Ip,
            Status = Status,
            CreatedAt = CreatedAt,
            CreatedBy = CreatedBy,
            RevokedAt = RevokedAt,
            Serial = Serial,
            PublishedAt = PublishedAt,
            LinkExpiresAt = LinkExpiresAt,
            InstallKeyAvailable = InstallKeyAvailable,
            InstallKeyStatus = InstallKeyStatus,
            InstallKeyExpiresAt = InstallKeyExpiresAt,
            InstallKeyUsedAt = InstallKeyUsedAt,
            SuspendedAt = SuspendedAt,
            Welcome = Welcome,
            InstallRights = InstallRights,
            InstallBundleId = InstallBundleId
        };
    }
}
