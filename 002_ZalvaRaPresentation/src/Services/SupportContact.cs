namespace ZalvaRa.Presentation.Services;

/// <summary>
/// How the company asks for help, drawn from the token's settings. Any of its parts may be
/// absent, and with none the support screen says so instead of inventing a destination.
/// </summary>
/// <param name="Url">The company's support page, or null.</param>
/// <param name="Email">A support email address, or null.</param>
/// <param name="Phone">A support telephone number, or null.</param>
/// <param name="PhoneTollFree">A toll-free number for callers outside the local area, or null.</param>
public sealed record SupportContact(
    string? Url,
    string? Email,
    string? Phone = null,
    string? PhoneTollFree = null)
{
    /// <summary>The company offered nothing, and the support screen says so.</summary>
    public static SupportContact None { get; } = new(Url: null, Email: null, Phone: null, PhoneTollFree: null);
}
