using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvaRa.Infrastructure.Persistence;

namespace ZalvaRa.Packaging.Api;

// Source-generation end-to-end — kills the IL2026/IL3050 warnings and
// produces faster JSON. Adding a new POST/GET handler that reads or
// writes JSON? Add a matching `[JsonSerializable]` attribute below for
// its type.
//
// Property names: we deliberately use camelCase via the per-property
// JsonPropertyName attributes already on the records, so the context's
// own naming policy is left at default (PascalCase). Generated
// metadata still respects per-property attribute names.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    MaxDepth = 16)]
// Outbound records (server → client)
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
// Inbound bodies (client → server)
[JsonSerializable(typeof(NewPeerRequest))]
[JsonSerializable(typeof(InstallKeyRequest))]
[JsonSerializable(typeof(WelcomeData))]
[JsonSerializable(typeof(ProfileRequest))]
[JsonSerializable(typeof(ConfiguratorCodeRequest))]
[JsonSerializable(typeof(AppEnrollmentRequest))]
[JsonSerializable(typeof(ApiClientRequest))]
internal sealed partial class ApiJsonContext : JsonSerializerContext;
