using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Packaging.Resources;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// One exclusive filter above a list: its label, how many records it keeps, and whether it is the
/// chosen one. Choosing goes through the owning <see cref="RecordFilter{T}"/>, which keeps exactly
/// one chip checked.
/// </summary>
public sealed partial class FilterChip : ObservableObject
{
    private readonly CultureInfo _culture;
    private readonly Action<FilterChip> _choose;

    public FilterChip(string key, string label, CultureInfo culture, Action<FilterChip> choose)
    {
        ArgumentNullException.ThrowIfNull(choose);
        Key = key;
        Label = label;
        _culture = culture;
        _choose = choose;
    }

    public string Key { get; }

    public string Label { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Text))]
    public partial int Count { get; set; }

    [ObservableProperty]
    public partial bool IsChecked { get; private set; }

    /// <summary>The label with its count, as the chip shows it.</summary>
    public string Text => PackagerText.Format("List_FilterCount", _culture, Label, Count);

    public void SetChecked(bool value) => IsChecked = value;

    [RelayCommand]
    private void Choose() => _choose(this);
}
