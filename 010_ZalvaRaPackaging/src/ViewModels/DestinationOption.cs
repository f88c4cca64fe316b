using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Resources;
namespace ZalvaRa.Packaging.ViewModels;

/// <summary>One exit destination with its checkbox. <see cref="Label"/> is a
/// redundant encoding kept for lists that want the line already assembled.</summary>
public sealed partial class DestinationOption(DestinationRecord destination, bool isChecked,
    CultureInfo culture) : ObservableObject
{
    public DestinationRecord Destination { get; } = destination
        ?? throw new ArgumentNullException(nameof(destination));
    [ObservableProperty] private bool _isChecked = isChecked;
    /// <summary>
    /// Falls back from Label to Id to empty, and every other field to empty, so a sparse record
    /// still formats without null arguments.
    /// </summary>
    public string Label { get; } = PackagerText.Format("Profile_DestinationLabel", culture,
        destination.Label ?? destination.Id ?? string.Empty,
        destination.Host ?? string.Empty, destination.Protocol ?? string.Empty, destination.Port ?? string.Empty);
}
