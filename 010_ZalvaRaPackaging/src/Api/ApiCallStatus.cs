namespace ZalvaRa.Packaging.Api;

public enum ApiCallStatus
{
    /// <summary>
    /// Only this member means the call went through; each other member names one failure kind.
    /// </summary>
    Succeeded,
    /// <summary>Refused by the service.</summary>
    Refused,
    /// <summary>Rate limit reached.</summary>
    RateLimited,
    /// <summary>The session is gone or the operator lacks rights.</summary>
    SignedOut,
    Network,
    InvalidAnswer
}
