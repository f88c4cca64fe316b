/*
 * Declares a System.Text.Json source-generated serializer context that holds compile-time metadata
 * for the API's stored records, directory results, public GET responses and incoming request
 * bodies. Only the types and list types registered in the attributes below get generated metadata
 * from it, so a new payload type or a new List<T> wrapper must be added here before it can be
 * serialized through this context.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

// Null properties are left out when writing but still read normally, and nesting deeper than 16
// levels makes the serializer throw a JsonException, so a 17-level body is rejected.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    MaxDepth = 16)]
// Stockage
[JsonSerializable(typeof(PeerRecord))]
[JsonSerializable(typeof(List<PeerRecord>))]
[JsonSerializable(typeof(List<TenantRecord>))]
[JsonSerializable(typeof(TenantTunnelName))]
// Annuaire
[JsonSerializable(typeof(DirectoryUser))]
[JsonSerializable(typeof(DirectorySearchResult))]
[JsonSerializable(typeof(DirectoryOuList))]
// Réponses GET publiques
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
// Requêtes entrantes
[JsonSerializable(typeof(NewPeerRequest))]
[JsonSerializable(typeof(InstallKeyRequest))]
[JsonSerializable(typeof(WelcomeData))]
[JsonSerializable(typeof(ProfileRequest))]
[JsonSerializable(typeof(ConfiguratorCodeRequest))]
[JsonSerializable(typeof(AppEnrollmentRequest))]
[JsonSerializable(typeof(ApiClientRequest))]
internal sealed partial class ApiJsonContext : JsonSerializerContext;
