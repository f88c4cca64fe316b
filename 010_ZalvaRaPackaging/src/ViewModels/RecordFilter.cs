namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// The exclusive filters offered over a page's records, the first one chosen
/// by default, each with its count. The counts belong to all records, not to
/// what is visible.
/// </summary>
public sealed class RecordFilter<T>
{
    private readonly System.Globalization.CultureInfo _culture;
    private readonly Action _changed;
    private readonly List<(FilterChip Chip, Func<T, bool> Test)> _filters = [];

    public RecordFilter(System.Globalization.CultureInfo culture, Action changed)
    {
        ArgumentNullException.ThrowIfNull(changed);
        _culture = culture;
        _changed = changed;
    }

    public RecordFilter<T> Add(string key, string label, Func<T, bool> keeps)
    {
        ArgumentNullException.ThrowIfNull(keeps);
        // Keys identify filters for Select, so a duplicate is refused.
        if (_filters.Exists(filter => filter.Chip.Key == key))
        {
            throw new ArgumentException("The key of a filter must be unique.", nameof(key));
        }

        var chip = new FilterChip(key, label, _culture, Choose);
        // Only the first filter added starts checked, making it the default.
        chip.SetChecked(_filters.Count == 0);
        _filters.Add((chip, keeps));
        return this;
    }

    public IReadOnlyList<FilterChip> Chips => [.. _filters.Select(filter => filter.Chip)];
    /// <summary>
    /// Throws when no filter has been added.
    /// </summary>
    public FilterChip Active => _filters.First(filter => filter.Chip.IsChecked).Chip;

    public bool IsDefault => _filters.Count == 0 || _filters[0].Chip.IsChecked;

    public void Select(string key)
    {
        // An unknown key finds the default tuple, whose Chip is null, so the call does nothing.
        var chip = _filters.Find(filter => filter.Chip.Key == key).Chip;
        if (chip is not null)
        {
            Choose(chip);
        }
    }

    public void Reset()
    {
        if (_filters.Count > 0)
        {
            Choose(_filters[0].Chip);
        }
    }

    /// <summary>
    /// Recounts the filters over the records and settles what is visible into
    /// the records the chosen filter keeps, in their order, moved only where
    /// they must. The collection the page binds is the one that moves —
    /// replacing it would lose what the list holds.
    /// </summary>
    public void Apply(IReadOnlyCollection<T> records, System.Collections.ObjectModel.ObservableCollection<T> visible)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(visible);

        foreach (var filter in _filters)
        {
            // Counts run over all records, so a chip shows its total regardless of the active
            // filter.
            filter.Chip.Count = records.Count(filter.Test);
        }

        // With no filters every record is kept.
        var keeps = _filters.Find(filter => filter.Chip.IsChecked).Test ?? (_ => true);
        var wanted = records.Where(keeps).ToList();

        // Removal runs backwards so the positions still to visit are not shifted.
        for (var position = visible.Count - 1; position >= 0; position--)
        {
            if (!wanted.Contains(visible[position]))
            {
                visible.RemoveAt(position);
            }
        }

        // After removal only wanted items remain; each position is fixed in turn by moving an
        // existing item or inserting a new one, keeping untouched rows in place.
        for (var position = 0; position < wanted.Count; position++)
        {
            if (position < visible.Count && EqualityComparer<T>.Default.Equals(visible[position], wanted[position]))
            {
                continue;
            }

            var existing = visible.IndexOf(wanted[position]);
            if (existing >= 0)
            {
                visible.Move(existing, position);
            }
            else
            {
                visible.Insert(position, wanted[position]);
            }
        }
    }

    private void Choose(FilterChip chosen)
    {
        if (chosen.IsChecked)
        {
            // Choosing the active chip again does nothing, so one filter always stays checked and
            // no change is raised.
            return; // at least one is always active
        }

        foreach (var filter in _filters)
        {
            filter.Chip.SetChecked(ReferenceEquals(filter.Chip, chosen));
        }

        _changed();
    }
}
