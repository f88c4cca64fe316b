using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Resources;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>Editor state for one profile.</summary>
public sealed partial class ProfileEditorViewModel : ObservableObject
{
    private readonly CultureInfo _culture;

    public ProfileEditorViewModel(CultureInfo culture, AdminProfile? profile, IReadOnlyList<DestinationRecord> catalogue)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        _culture       = culture;
        IsNew          = profile is null;
        // Only an explicit true marks a system profile; a null IsSystem stays editable.
        IsReadOnly     = profile?.IsSystem == true;
        _name          = profile?.Name ?? string.Empty;
        _first         = profile?.First ?? string.Empty;
        _last          = profile?.Last ?? string.Empty;
        _apiAllowed    = profile?.ApiAllowed == true;
        // Ordinal matching means destination ids differing only in case count as different
        // destinations.
        HashSet<string> allowed = new(profile?.Destinations ?? [], StringComparer.Ordinal);
        // One option per catalogue entry, checked when its id appears in the profile. Profile ids
        // missing from the catalogue get no option and are left out of ToRequest, and entries with
        // no id are never checked.
        Destinations   = [.. catalogue.Select(destination => new DestinationOption(destination, destination.Id is not null && allowed.Contains(destination.Id), culture))];
    }

    /// <summary>True when no profile was supplied.</summary>
    public bool IsNew { get; }

    /// <summary>True for system profiles.</summary>
    public bool IsReadOnly { get; }

    /// <summary>True when the name can be defined, i.e. on a new profile that is not read-only.</summary>
    public bool CanEditName => IsNew && !IsReadOnly;

    /// <summary>The destinations of the installation's catalogue.</summary>
    public IReadOnlyList<DestinationOption> Destinations { get; }

    /// <summary>The editor's title.</summary>
    public string Heading => IsNew
        ? PackagerText.Format("Profile_Create", _culture)
        : PackagerText.Format("Profile_EditTitle", _culture, Name);

    /// <summary>The empty string when the editor can be saved; otherwise why it cannot.</summary>
    public string Problem
    {
        get {
            // Read-only is reported before any field check, so a system profile always shows this
            // reason even when its fields would pass.
            if (IsReadOnly)
                return PackagerText.Format("Profile_SystemReadOnly", _culture);
            // The name is checked after trimming, and ToRequest sends the trimmed form, so
            // surrounding spaces never reach the request.
            if (!ConfiguratorApiClient.IsProfileName(Name.Trim()))
                return PackagerText.Format("Profile_NameInvalid", _culture);
            return TryRange(out _, out _) ? string.Empty : PackagerText.Format("Profile_RangeInvalid", _culture);
        }
    }

    /// <summary>True when the editor can be saved.</summary>
    public bool IsValid => Problem.Length == 0;

    /// <summary>The contract object for this editor's state.</summary>
    public ProfileRequest ToRequest()
    {
        // When the range is invalid this still builds a request, with whatever values the parse
        // left in first and last, so callers are expected to check IsValid before saving.
        TryRange(out int first, out int last);
        return new ProfileRequest {
            Name       = Name.Trim(),
            First      = first,
            Last       = last,
            ApiAllowed = ApiAllowed,
            Destinations = [.. Destinations.Where(option => option.IsChecked && option.Destination.Id is not null).Select(option => option.Destination.Id!)]
        };
    }

    /// <summary>
    /// Both numbers must be plain decimal digits with no sign, separators or spaces inside, so
    /// "1,000" or "+5" fail. The range must satisfy 1 &lt;= first &lt;= last &lt;= 16777214; for
    /// example 10 to 20 passes, while 20 to 10 or 0 to 5 fails.
    /// </summary>
    private bool TryRange(out int first, out int last)
        => int.TryParse(First.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out first)
        & int.TryParse(Last.Trim(),  NumberStyles.None, CultureInfo.InvariantCulture, out last)
        && first >= 1 && last >= first && last <= 16777214;

    private string Text(string key, params object?[] arguments)
        => PackagerText.Format(key, _culture, arguments);

    /// <summary>The profile name.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _name = string.Empty;

    /// <summary>First usable address, kept as text for bound input.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _first = string.Empty;

    /// <summary>Last usable address, kept as text for bound input.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem))]
    private string _last = string.Empty;

    /// <summary>Whether this profile may call the configuration API.</summary>
    [ObservableProperty]
    private bool _apiAllowed;
}
