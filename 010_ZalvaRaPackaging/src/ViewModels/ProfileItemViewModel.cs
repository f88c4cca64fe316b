using System.Globalization;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Resources;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>One profile row of a list.</summary>
public sealed class ProfileItemViewModel
    : IListRecord
{
    private readonly List<ListAction> _actions = [];
    private readonly CultureInfo _culture;

    public ProfileItemViewModel(AdminProfile profile, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(profile);
        Profile  = profile;
        _culture = culture;
    }

    /// <summary>The row's profile.</summary>
    public AdminProfile Profile { get; }

    /// <summary>The profile's name.</summary>
    public string Name => Profile.Name ?? string.Empty;

    /// <inheritdoc />
    public string Tenant => Profile.Tenant ?? PackagerText.Format("Common_NoValue", _culture);

    /// <summary>The profile's usable range.</summary>
    public string RangeText => PackagerText.Format("Profile_RangeText", _culture, Profile.First ?? "?", Profile.Last ?? "?");

    /// <summary>Localised yes or no for API access permission.</summary>
    public string ApiText => PackagerText.Format(Profile.ApiAllowed == true ? "Common_Yes" : "Common_No", _culture);

    /// <summary>How many destinations the profile grants.</summary>
    public string DestinationsText => (Profile.Destinations?.Count ?? 0).ToString(_culture ?? CultureInfo.CurrentCulture);

    /// <summary>Either the localised <c>System</c> marker or nothing.</summary>
    public string KindText => Profile.IsSystem == true ? PackagerText.Format("Profile_System", _culture) : string.Empty;

    /// <summary>Accessible label for the <see cref="Actions"/> menu, naming this row.</summary>
    public string ActionsLabel => PackagerText.Format("Access_ActionsFor", _culture, Name);

    /// <inheritdoc />
    public IReadOnlyList<ListAction> Actions => _actions;

    /// <summary>
    /// Appends rather than replaces, so calling this twice lists each action twice.
    /// </summary>
    internal void SetActions(IEnumerable<ListAction> actions) => _actions.AddRange(actions);
}
