namespace ZalvaRa.Packaging.ViewModels;

using System;
using System.Collections.Generic;
using System.Globalization;
using ZalvaRa.Packaging.Publishing;
using ZalvaRa.Packaging.Resources;

/// <summary>
/// Immutable display state for one publish destination.
/// </summary>
public sealed class DestinationItemViewModel : IListRecord
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DestinationItemViewModel"/> class.
    /// </summary>
    /// <param name="destination">The saved destination configuration.</param>
    /// <param name="hasKey">A value indicating whether a key is stored.</param>
    /// <param name="culture">The UI culture for localized fields.</param>
    /// <param name="actions">The trusted row-action fields.</param>
    public DestinationItemViewModel(
        PublishDestination destination,
        bool hasKey,
        CultureInfo culture,
        Func<DestinationItemViewModel, IReadOnlyList<ListAction>> actions)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(actions);

        this.Destination = destination;
        this.HasKey = hasKey;
        this.NameText = destination.Enabled
            ? destination.Name
            : PackagerText.Format("Destination_DisabledName", culture, destination.Name);
        // The port is shown only when it differs from 22. For example, port 2222 gives
        // "host:2222", formatted with the invariant culture so no group separators appear.
        this.ServerText = destination.Port == 22
            ? destination.Host
            : destination.Host + ":" + destination.Port.ToString(CultureInfo.InvariantCulture);
        // The key type appears only when a key is stored. A stored key with no type gets its own
        // label.
        this.KeyStateText = hasKey
            ? (destination.KeyType is { } type
                ? PackagerText.Format("Destination_KeyStored", culture, type)
                : PackagerText.Format("Destination_KeyStoredNoType", culture))
            : PackagerText.Format("Destination_KeyMissing", culture);
        // Only a null fingerprint falls back to the not-pinned label. An empty fingerprint is
        // shown as is.
        this.PinnedText = destination.HostKeyFingerprint
            ?? PackagerText.Format("Destination_NotPinned", culture);
        this.LastTestText = LastTest(destination, culture);
        this.StateText = PackagerText.Format(
            destination.Enabled ? "Destination_StateActive" : "Destination_StateDisabled",
            culture);
        this.ActionsLabel = PackagerText.Format("Destination_ActionsFor", culture, destination.Name);
        // The actions callback runs last so it receives this row with every text field already
        // set. Calling it earlier would hand it a half-built instance.
        this.Actions = actions(this);
    }

    /// <summary>
    /// Gets the saved destination snapshot.
    /// </summary>
    public PublishDestination Destination { get; }

    /// <summary>
    /// Gets the destination identifier.
    /// </summary>
    public Guid Id => this.Destination.Id;

    /// <summary>
    /// Gets a value indicating whether the destination has a managed key.
    /// </summary>
    public bool HasKey { get; }

    /// <summary>
    /// Gets a value indicating whether the destination participates in publishing.
    /// </summary>
    public bool IsEnabled => this.Destination.Enabled;

    /// <summary>
    /// Gets the destination display name.
    /// </summary>
    public string NameText { get; }

    /// <summary>
    /// Gets the host and port display text.
    /// </summary>
    public string ServerText { get; }

    /// <summary>
    /// Gets the remote login username.
    /// </summary>
    public string User => this.Destination.User;

    /// <summary>
    /// Gets the remote folder.
    /// </summary>
    public string Folder => this.Destination.RemoteFolder;

    /// <summary>
    /// Gets the formatted key-presence label.
    /// </summary>
    public string KeyStateText { get; }

    /// <summary>
    /// Gets the pinned fingerprint or unpinned label.
    /// </summary>
    public string PinnedText { get; }

    /// <summary>
    /// Gets the last connection-test label.
    /// </summary>
    public string LastTestText { get; }

    /// <summary>
    /// Gets the formatted enablement label.
    /// </summary>
    public string StateText { get; }

    /// <summary>
    /// Gets the row-actions menu accessibility label.
    /// </summary>
    public string ActionsLabel { get; }

    /// <summary>
    /// Gets the action fields bound to command buttons.
    /// </summary>
    public IReadOnlyList<ListAction> Actions { get; }

    /// <summary>
    /// A null culture falls back to the current culture for the timestamp. The stored time is
    /// converted to the machine's local zone before the short "g" date-time format is applied.
    /// </summary>
    internal static string LastTest(PublishDestination destination, CultureInfo culture)
        => destination.LastTestedAt is { } time
            ? PackagerText.Format(
                "Destination_TestedAt",
                culture,
                time.ToLocalTime().ToString("g", culture ?? CultureInfo.CurrentCulture))
            : PackagerText.Format("Destination_NeverTested", culture);
}
