/*
 * Declares a System.Text.Json source-generated serializer context that builds compile-time
 * metadata for the listed records, requests and lists. Serialization through it leaves out
 * null-valued properties and limits object nesting to a depth of 16, beyond which reading or
 * writing throws a JsonException.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

// Each attribute registers one root type, so a list such as List<PeerRecord> needs its own entry
// beside its element type. Types reached only through properties of these types get metadata
// generated as well. A root type missing here has no metadata in this context.
[JsonSerializable(typeof(PeerRecord))]
[JsonSerializable(typeof(List<PeerRecord>))]
[JsonSerializable(typeof(List<TenantRecord>))]
[JsonSerializable(typeof(TenantTunnelName))]
[JsonSerializable(typeof(DirectoryUser))]
[JsonSerializable(typeof(DirectorySearchResult))]
[JsonSerializable(typeof(DirectoryOuList))]
[JsonSerializable(typeof(ApiStatusInfo))]
[JsonSerializable(typeof(HealthInfo))]
[JsonSerializable(typeof(ChallengeInfo))]
[JsonSerializable(typeof(ClaimInfo))]
[JsonSerializable(typeof(ConfirmInfo))]
[JsonSerializable(typeof(TokenInfo))]
[JsonSerializable(typeof(List<ProfileSummary>))]
[JsonSerializable(typeof(AdminProfile))]
[JsonSerializable(typeof(List<AdminProfile>))]
[JsonSerializable(typeof(List<DestinationRecord>))]
[JsonSerializable(typeof(ConfiguratorCodeRecord))]
[JsonSerializable(typeof(List<ConfiguratorCodeRecord>))]
[JsonSerializable(typeof(IssuedConfiguratorCode))]
[JsonSerializable(typeof(AppEnrollmentRecord))]
[JsonSerializable(typeof(List<AppEnrollmentRecord>))]
[JsonSerializable(typeof(IssuedAppEnrollment))]
[JsonSerializable(typeof(ApiClientRecord))]
[JsonSerializable(typeof(List<ApiClientRecord>))]
[JsonSerializable(typeof(IssuedApiClient))]
[JsonSerializable(typeof(List<TenantAdminRecord>))]
[JsonSerializable(typeof(NewPeerRequest))]
[JsonSerializable(typeof(InstallKeyRequest))]
[JsonSerializable(typeof(WelcomeData))]
[JsonSerializable(typeof(ProfileRequest))]
[JsonSerializable(typeof(ConfiguratorCodeRequest))]
[JsonSerializable(typeof(AppEnrollmentRequest))]
[JsonSerializable(typeof(ApiClientRequest))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    MaxDepth = 16)]
internal sealed partial class ApiJsonContext : JsonSerializerContext;
