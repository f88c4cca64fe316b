/*
 * Carries the outcome of one API call: a status, the HTTP status, an optional error code, a retry
 * delay, the remaining PIN attempts and, on success, a typed value. Without turns an answer into
 * one with another value type and leaves every field except Value.
 */
using System.Text.Json;

namespace ZalvaRa.Packaging.Api;

public sealed class ApiAnswer<T>
{
    public required ApiCallStatus Status { get; init; }
    public int HttpStatus { get; init; }
    public string? Code { get; init; }
    public TimeSpan? RetryAfter { get; init; }
    public int? PinAttemptsLeft { get; init; }
    public T? Value { get; init; }

    public bool IsSuccess { get { return Status == ApiCallStatus.Succeeded; } }

    /// <summary>
    /// Matches only on a failed call, so a succeeded answer never matches, even when Code happens
    /// to be set.
    /// </summary>
    public bool Is(string code) { return Status != ApiCallStatus.Succeeded && string.Equals(Code, code, StringComparison.Ordinal); }

    /// <summary>Misma respuesta sin valor; un éxito sin valor pasa a respuesta inválida.</summary>
    public ApiAnswer<TOther> Without<TOther>()
    {
        return new ApiAnswer<TOther> { Status = Status == ApiCallStatus.Succeeded ? ApiCallStatus.InvalidAnswer : Status, HttpStatus = HttpStatus, Code = Code, RetryAfter = RetryAfter, PinAttemptsLeft = PinAttemptsLeft, Value = default };
    }

    public override string ToString()
    {
        return $"ApiAnswer {{ Status = {Status}, HttpStatus = {HttpStatus}, Code = {Code} }}";
    }
}
