/*
 * Wraps one PeerRecord as a list row and turns its raw fields into localized display strings and
 * flags for binding. All text goes through Text, which formats a resource key with the stored
 * culture. Replacing Record raises change notifications for every derived property, so a bound row
 * refreshes as a whole. The row's actions are kept in a separate list that is filled through
 * SetActions.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvaRa.Packaging.Api;

namespace ZalvaRa.Packaging.ViewModels;

public sealed partial class AccessItemViewModel : ObservableObject, IListRecord
{
    /// <summary>
    /// Compared ordinally, so the match is case-sensitive.
    /// </summary>
    public const string AdminProfileName = "Admin";

    /// <summary>
    /// May be null: DateText falls back to CurrentCulture, while Text passes the null on to
    /// PackagerText.Format.
    /// </summary>
    private readonly System.Globalization.CultureInfo _culture;
    private readonly List<ListAction> _actions = new();

    public AccessItemViewModel(
        ZalvaRa.Packaging.Api.PeerRecord record,
        System.Globalization.CultureInfo culture)
    {
        // Only the record is checked for null; a null culture is accepted.
        System.ArgumentNullException.ThrowIfNull(record);
        _record = record;
        _culture = culture;
    }

    public System.Guid Id => Record.Id;

    /// <summary>
    /// Every property that reads Record is listed here so that bound views refresh when Record is
    /// set; a new derived property needs its own entry.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Upn))]
    [NotifyPropertyChangedFor(nameof(Device))]
    [NotifyPropertyChangedFor(nameof(Profile))]
    [NotifyPropertyChangedFor(nameof(PlatformText))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(Ip))]
    [NotifyPropertyChangedFor(nameof(CreatedText))]
    [NotifyPropertyChangedFor(nameof(PublishedText))]
    [NotifyPropertyChangedFor(nameof(InstallKeyText))]
    [NotifyPropertyChangedFor(nameof(WelcomeText))]
    [NotifyPropertyChangedFor(nameof(KeepTunnelsText))]
    [NotifyPropertyChangedFor(nameof(OwnTunnelsText))]
    [NotifyPropertyChangedFor(nameof(EditPreinstalledText))]
    [NotifyPropertyChangedFor(nameof(ActionsLabel))]
    [NotifyPropertyChangedFor(nameof(IsRevoked))]
    [NotifyPropertyChangedFor(nameof(IsSuspended))]
    [NotifyPropertyChangedFor(nameof(IsWindows))]
    [NotifyPropertyChangedFor(nameof(IsAdminProfile))]
    private PeerRecord _record;

    /// <summary>
    /// Falls back to SubjectId before the placeholder.
    /// </summary>
    public string Upn => Record.Upn ?? Record.SubjectId ?? Text("Common_NoValue");

    public string Device => Record.Device ?? Text("Common_NoValue");

    public string Profile => Record.Profile ?? Text("Common_NoValue");

    public string PlatformText => IsWindows
        ? Text("Access_PlatformWindows")
        : Text("Access_PlatformOther");

    /// <summary>
    /// Any status other than "active" or "suspended", including null, is shown as revoked.
    /// </summary>
    public string StatusText => Record.Status switch
    {
        "active" => Text("Access_StatusActive"),
        "suspended" => Text("Access_StatusSuspended"),
        _ => Text("Access_StatusRevoked"),
    };

    public string Ip => Record.Ip ?? Text("Common_NoValue");

    public string CreatedText => DateText(Record.CreatedAt);

    public string PublishedText => DateText(Record.PublishedAt);

    /// <summary>
    /// A used timestamp wins; otherwise the key counts as waiting only when InstallKeyAvailable is
    /// exactly true, and a missing expiry then shows as the placeholder.
    /// </summary>
    public string InstallKeyText => Record.InstallKeyUsedAt is { } used
        ? Text("Access_InstallKeyUsed", DateText(used))
        : Record.InstallKeyAvailable == true
            ? Text("Access_InstallKeyWaiting", DateText(Record.InstallKeyExpiresAt))
            : Text("Common_NoValue");

    public string WelcomeText => Record.Welcome is null
        ? Text("Access_WelcomeNone") : Text("Access_WelcomeSet");

    public string KeepTunnelsText => RightText(Record.InstallRights?.AllowKeepTunnelsOnUninstall);

    public string OwnTunnelsText => RightText(Record.InstallRights?.AllowOwnTunnels);

    public string EditPreinstalledText => RightText(Record.InstallRights?.EditPreinstalled);

    public bool IsRevoked => Record.Status == "revoked";

    public bool IsSuspended => Record.Status == "suspended";

    /// <summary>
    /// True for any value other than exactly "other", including null.
    /// </summary>
    public bool IsWindows => !string.Equals(Record.Platform, "other", System.StringComparison.Ordinal);

    public bool IsAdminProfile => string.Equals(Record.Profile, AdminProfileName, System.StringComparison.Ordinal);

    public string ActionsLabel => Text("Access_ActionsFor", Upn);

    public IReadOnlyList<ListAction> Actions => _actions;

    /// <summary>
    /// Clears and refills the same list instance, then raises a change for Actions.
    /// </summary>
    internal void SetActions(IEnumerable<ListAction> actions)
    {
        _actions.Clear();
        _actions.AddRange(actions);
        OnPropertyChanged(nameof(Actions));
    }

    public override string ToString() => $"AccessItem {{ Id = {Id} }}";

    /// <summary>
    /// Uses the "g" format (short date and short time) after converting the value to local time.
    /// </summary>
    private string DateText(System.DateTimeOffset? date) => date is not { } valid
        ? Text("Common_NoValue")
        : valid.ToLocalTime().ToString("g", _culture ?? System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// A null right means the install rights are absent, shown as not applicable.
    /// </summary>
    private string RightText(bool? right) => right switch
    {
        true => Text("Common_Yes"),
        false => Text("Common_No"),
        _ => Text("Access_RightsNotApplicable"),
    };

    private string Text(string key, params object[] arguments)
        => ZalvaRa.Packaging.Resources.PackagerText.Format(key, _culture, arguments);
}
