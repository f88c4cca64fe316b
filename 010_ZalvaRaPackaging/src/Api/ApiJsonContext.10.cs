namespace ZalvaRa.Packaging.Api;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZalvaRa.Core.Config;
using ZalvaRa.Core.Wire;
using ZalvaRa.Presentation.Install;

/// <summary>
/// Source-generated context for the API's wire records. The serialization metadata is emitted
/// at build time. Adding a new wire record at the boundary? Add a `[JsonSerializable]` line
/// here and the serializer can handle it.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    MaxDepth               = 16)]
// Wire records.
[JsonSerializable(typeof(PeerRecord))]
[JsonSerializable(typeof(List<PeerRecord>))]
[JsonSerializable(typeof(List<TenantRecord>))]
[JsonSerializable(typeof(TenantTunnelName))]
[JsonSerializable(typeof(ZalvaRa.Core.PeerDirectory.Models.DirectoryUser))]
[JsonSerializable(typeof(ZalvaRa.Core.PeerDirectory.Models.DirectorySearchResult))]
[JsonSerializable(typeof(ZalvaRa.Core.PeerDirectory.Models.DirectoryOuList))]
// Response wrappers.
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
// Request bodies.
[JsonSerializable(typeof(NewPeerRequest))]
[JsonSerializable(typeof(InstallKeyRequest))]
[JsonSerializable(typeof(WelcomeData))]
[JsonSerializable(typeof(ProfileRequest))]
[JsonSerializable(typeof(ConfiguratorCodeRequest))]
[JsonSerializable(typeof(AppEnrollmentRequest))]
[JsonSerializable(typeof(ApiClientRequest))]
internal sealed partial class ApiJsonContext : JsonSerializerContext;
