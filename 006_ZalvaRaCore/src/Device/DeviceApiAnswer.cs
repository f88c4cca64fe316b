/*
 * Holds the result of one device API call: a required status, with optional HTTP status, code,
 * retry delay, challenge, token and sync data.
 */
namespace ZalvaRa.Core.Device;

public sealed class DeviceApiAnswer
{
    public required DeviceCallStatus Status { get; init; }
    public int HttpStatus { get; init; }
    public string? Code { get; init; }
    public TimeSpan? RetryAfter { get; init; }
    public string? Challenge { get; init; }
    public DeviceToken? Token { get; init; }
    public DeviceSyncData? Sync { get; init; }
    public override string ToString() => $"{Status} (HTTP {HttpStatus})";
}
