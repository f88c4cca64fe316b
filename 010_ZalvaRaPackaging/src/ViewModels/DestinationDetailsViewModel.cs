/*
 * Builds every text shown in the details view of one publishing destination, all at once in the
 * constructor, from the destination item, an optional SSH key check and an optional project.
 * Missing key data falls back to a shared no-value text. The publication list comes from
 * DestinationsViewModel.OnlinePublications. Closing and editing are left to the callbacks the
 * caller passes in.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Packaging.Projects;
using ZalvaRa.Packaging.Publishing;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Presentation;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Pregled cilja objave: ključ SSH, pripet ključ gostitelja, zadnji preizkus in zadnje objave. <see cref="Close" />
/// zapre pregled, <see cref="Edit" /> pa sproži urejanje cilja.
/// </summary>
public sealed partial class DestinationDetailsViewModel
{
    /// <summary>
    /// Največ izpisanih objav pri cilju.
    /// </summary>
    public const int MaxPublications = 50;

    private readonly Action _close;
    private readonly Action _edit;

    public DestinationDetailsViewModel(DestinationItemViewModel item, SshKeyCheck? keyCheck, PackagerProject? project,
        CultureInfo? culture, Action close, Action edit)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(close);
        ArgumentNullException.ThrowIfNull(edit);
        _close = close;
        _edit = edit;

        Item = item;
        var destination = item.Destination;
        Title = PackagerText.Format("Destination_DetailsTitle", culture, destination.Name);
        PortText = destination.Port.ToString(CultureInfo.InvariantCulture);

        var noValue = PackagerText.Format("Common_NoValue", culture);
        // A null key check gives the no-value text for both fields. A check with only one null
        // field falls back for that field alone.
        KeyFingerprintText = keyCheck?.PublicKeyFingerprint ?? noValue;
        KeyCommentText = keyCheck?.Comment ?? noValue;

        var fingerprint = destination.HostKeyFingerprint;
        // A destination counts as pinned only when it has a fingerprint. If it is pinned but the
        // algorithm is null, the unknown text fills the algorithm slot.
        PinnedText = fingerprint is null
            ? PackagerText.Format("Destination_NotPinned", culture)
            : PackagerText.Format("Destination_PinnedValue", culture,
                destination.HostKeyAlgorithm ?? PackagerText.Format("Common_Unknown", culture), fingerprint);
        LastTestText = DestinationItemViewModel.LastTest(destination, culture);

        // Without a project, the header fields set above stay filled. The list is empty, and the
        // hint explains why.
        if (project is null)
        {
            PublicationsHint = PackagerText.Format("Destination_NoProject", culture);
            Publications = Array.Empty<string>();
            return;
        }

        var publications = DestinationsViewModel.OnlinePublications(project, destination);
        var lines = new List<string>();
        // Sorts newest first before taking the limit. With 70 publications, the 50 newest are
        // listed. Each line shows only the first eight characters of the file id, so every id
        // needs at least eight.
        lines.AddRange(publications.OrderByDescending(record => record.At).Take(MaxPublications)
            .Select(record => PackagerText.Format("Destination_PublicationLine", culture,
                record.DeviceName, record.At.ToLocalTime().ToString("g", culture ?? CultureInfo.CurrentCulture),
                record.FileId[..8])));
        Publications = lines.AsReadOnly();
        // Counts all publications, not just the listed ones, so 70 stays 70 here.
        PublicationsHint = publications.Count == 0
            ? PackagerText.Format("Destination_NoPublications", culture)
            : PackagerText.Format("Destination_PublicationsCount", culture, publications.Count);
    }

    public DestinationItemViewModel Item { get; }
    public string Title { get; }
    public string PortText { get; }
    public string KeyFingerprintText { get; }
    public string KeyCommentText { get; }
    public string PinnedText { get; }
    public string LastTestText { get; }
    public IReadOnlyList<string> Publications { get; }
    public string PublicationsHint { get; }

    /// <summary>
    /// The toolkit generates CloseCommand and EditCommand from these methods. Each one only calls
    /// the matching callback.
    /// </summary>
    [RelayCommand]
    private void Close() => _close();

    [RelayCommand]
    private void Edit() => _edit();
}
