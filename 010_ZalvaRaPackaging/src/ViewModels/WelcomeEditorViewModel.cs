/*
 * Holds the editable welcome fields and three tri-state installer options, and turns them into the
 * WelcomeData sent with a request. Load fills every property from an existing WelcomeData, or
 * clears them when given null. Problem reports the first validation failure as localized text, and
 * IsValid depends on it. ToRequest trims each field and always returns a block. ToCreation returns
 * null for an empty welcome and otherwise turns empty fields into null.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Resources;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// ViewModel for the Welcome customization step. It edits the welcome block that prefills the
/// client's first run.
/// </summary>
public sealed partial class WelcomeEditorViewModel : ObservableObject
{
    /// <summary>
    /// Only used by Text, so every message from Problem comes out in the culture passed to the
    /// constructor.
    /// </summary>
    private readonly CultureInfo _culture;

    /// <summary>
    /// Each string field raises a change for Problem as well, so a bound error message refreshes on
    /// every edit. The three options do not, because Problem never reads them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _firstName = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _organization = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _language = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _supportEmail = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _supportPhone = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _supportUrl = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _profileName = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _message = string.Empty;

    /// <summary>
    /// An installer option left at <c>null</c> is not ticked either way; while all three are
    /// <c>null</c>, the request carries no option block.
    /// </summary>
    [ObservableProperty]
    private bool? _autoStart;

    [ObservableProperty]
    private bool? _desktopShortcut;

    [ObservableProperty]
    private bool? _connectAtEnd;

    public WelcomeEditorViewModel(CultureInfo culture, WelcomeData? current = null)
    {
        // The culture is stored before Load runs, so Problem can already format its text once the
        // fields are filled.
        _culture = culture;
        Load(current);
    }

    /// <summary>
    /// First validation problem among the fields, as localized text — empty when everything fits.
    /// </summary>
    public string Problem
    {
        get
        {
            // Checks run in a fixed order and stop at the first failure. A field that is both too
            // long and an invalid email reports only Welcome_TooLong.
            string[] oneLineFields =
                [FirstName, Organization, Language, SupportEmail, SupportPhone, SupportUrl, ProfileName];
            // The limit is 200 characters per one-line field and 2000 for Message. Control
            // characters are rejected in every field, but line feed and carriage return are
            // allowed in all of them.
            if (oneLineFields.Any(value => value.Length > 200)
                || Message.Length > 2000
                || oneLineFields.Concat([Message]).Any(
                    text => text.Any(character => char.IsControl(character) && character != '\n' && character != '\r')))
            {
                return Text("Welcome_TooLong");
            }
            // This tests the untrimmed value, so " fr" is rejected here even though ToRequest
            // would trim it to "fr".
            if (Language.Length > 0 && Language is not ("fr" or "en"))
            {
                return Text("Welcome_LanguageInvalid");
            }
            // An '@' is required after at least one character: "a@b" passes, while "@b" and "ab"
            // both fail. Any space also fails.
            if (SupportEmail.Length > 0
                && (SupportEmail.IndexOf('@', StringComparison.Ordinal) <= 0
                    || SupportEmail.Contains(' ', StringComparison.Ordinal)))
            {
                return Text("Welcome_EmailInvalid");
            }
            if (SupportUrl.Length > 0
                && (!Uri.TryCreate(SupportUrl, UriKind.Absolute, out Uri? url)
                    || url.Scheme != Uri.UriSchemeHttps))
            {
                return Text("Welcome_UrlInvalid");
            }
            return string.Empty;
        }
    }

    public bool IsValid => Problem.Length == 0;

    /// <summary>True when there is nothing to put in a welcome: all fields and all options blank.</summary>
    public bool IsEmpty =>
        new[] { FirstName, Organization, Language, SupportEmail, SupportPhone, SupportUrl, ProfileName, Message }
                .All(value => value.Length == 0)
        && AutoStart is null
        && DesktopShortcut is null
        && ConnectAtEnd is null;

    public void Load(WelcomeData? current)
    {
        // A null current clears every field to empty and every option to null.
        FirstName = current?.FirstName ?? string.Empty;
        Organization = current?.Organization ?? string.Empty;
        Language = current?.Language ?? string.Empty;
        SupportEmail = current?.SupportEmail ?? string.Empty;
        SupportPhone = current?.SupportPhone ?? string.Empty;
        SupportUrl = current?.SupportUrl ?? string.Empty;
        ProfileName = current?.ProfileName ?? string.Empty;
        Message = current?.Message ?? string.Empty;
        AutoStart = current?.InstallOptions?.AutoStart;
        DesktopShortcut = current?.InstallOptions?.DesktopShortcut;
        ConnectAtEnd = current?.InstallOptions?.ConnectAtEnd;
    }

    /// <summary>Builds the request's <c>welcomeData</c>; blank options leave the block absent.</summary>
    public WelcomeData ToRequest() => new()
    {
        FirstName = FirstName.Trim(),
        Organization = Organization.Trim(),
        Language = Language.Trim(),
        SupportEmail = SupportEmail.Trim(),
        SupportPhone = SupportPhone.Trim(),
        SupportUrl = SupportUrl.Trim(),
        ProfileName = ProfileName.Trim(),
        Message = Message.Trim(),
        InstallOptions = AutoStart is null && DesktopShortcut is null && ConnectAtEnd is null
            ? null
            : new InstallOptionsData
            {
                AutoStart = AutoStart,
                DesktopShortcut = DesktopShortcut,
                ConnectAtEnd = ConnectAtEnd,
            },
    };

    /// <summary>
    /// As <see cref="ToRequest"/>, but with empty fields as <c>null</c>, and <c>null</c> instead of
    /// an empty block for an empty welcome.
    /// </summary>
    public WelcomeData? ToCreation()
    {
        // IsEmpty reads the untrimmed fields, so a field holding only "  " counts as filled. The
        // block is then built with that field set to null.
        if (IsEmpty)
        {
            return null;
        }
        // Reuses ToRequest so that trimming and the option rule stay the same for both outputs.
        WelcomeData request = ToRequest();
        return new WelcomeData
        {
            FirstName = NullIfEmpty(request.FirstName),
            Organization = NullIfEmpty(request.Organization),
            Language = NullIfEmpty(request.Language),
            SupportEmail = NullIfEmpty(request.SupportEmail),
            SupportPhone = NullIfEmpty(request.SupportPhone),
            SupportUrl = NullIfEmpty(request.SupportUrl),
            ProfileName = NullIfEmpty(request.ProfileName),
            Message = NullIfEmpty(request.Message),
            InstallOptions = request.InstallOptions,
        };
    }

    /// <summary>
    /// Gets trimmed strings from ToCreation, so a whitespace-only field ends up null here.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Looks up the message for the given resource key in the culture stored at construction.
    /// </summary>
    private string Text(string key) => PackagerText.Format(key, _culture);
}
