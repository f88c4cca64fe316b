using System.Text.Json;

namespace ZalvaRa.Core.Policy.Json;

/// <summary>
/// Setter guards of the policy contracts: a member that is present in the JSON must not be null,
/// and a null one is a parse failure.
/// </summary>
internal static class Required
{
    /// <summary>
    /// Called from property setters, so the exception surfaces as a deserialization failure rather
    /// than an argument error.
    /// </summary>
    public static T NotNull<T>(T value) where T : class =>
        value ?? throw new JsonException("A key cannot be null.");

    /// <summary>
    /// The nullable-struct overload unwraps to the bare value; the setters store it back as
    /// nullable.
    /// </summary>
    public static T NotNull<T>(T? value) where T : struct =>
        value ?? throw new JsonException("A key cannot be null.");
}
