using System.Linq;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// Validation and lookup for profile-managed WireGuard tunnel labels.
/// </summary>
public static class ManagedTunnelLabel
{
    /// <summary>
    /// The highest number of tunnels this client accepts labels for.
    /// </summary>
    public const int MaxTunnels = 64;

    /// <summary>
    /// A label is accepted only when it normalizes to a valid tunnel name and does not mix scripts;
    /// the normalized form is what is returned and stored.
    /// </summary>
    public static string? Validate(string? value)
    {
        var normalized = ValidateName(value);

        return normalized is not null && !TunnelNameLookAlikes.MixesScripts(normalized)
            ? normalized
            : null;
    }

    public static IReadOnlyList<TunnelLabel>? ValidateList(
        IEnumerable<(string TunnelId, string Label)>? items)
    {
        if (items is null)
        {
            return null;
        }

        // Taking one more than the limit detects an oversized list without enumerating the rest,
        // so a long or endless sequence is refused after 65 items.
        var source = items.Take(MaxTunnels + 1).ToList();
        // An oversized list is refused as a whole rather than truncated, so which tunnels get
        // labels never depends on the order of the first 64.
        if (source.Count > MaxTunnels)
        {
            return null;
        }

        var valid = new List<TunnelLabel>();
        foreach (var (tunnelId, label) in source)
        {
            // Entries whose id or label fails validation are skipped individually; the rest of the
            // list still applies.
            var name = ValidateName(tunnelId);
            var normalized = Validate(label);
            if (name is not null && normalized is not null)
            {
                valid.Add(new TunnelLabel(name, normalized));
            }
        }

        // Every entry whose name matches another entry's is dropped, all copies included, so a
        // repeated tunnel name never picks one label over the other.
        return valid
            .Where(item => valid.Count(other => TunnelDisplayName.AreSame(other.Name, item.Name)) == 1)
            .ToList();
    }

    // Maps each tunnel the package deployed, by tunnel id, to its label. A received label is honoured
    // only when exactly one tunnel's stored name matches its name and that tunnel came from the package.
    // Without a valid received list, the validated profile name labels the one locked tunnel, provided
    // that tunnel came from the package.
    //
    // Afterwards drops every label whose shown name looks like another tunnel's shown name (see
    // <see cref="TunnelNameLookAlikes"/>). Once a label goes, the remaining labels are checked again, so
    // the result does not depend on which label comes first.
    public static IReadOnlyDictionary<string, string> LabelsOf<T>(
        IEnumerable<T> tunnels,
        Func<T, string> idOf,
        Func<T, string> storedNameOf,
        Func<T, bool> isLocked,
        Func<T, bool> isFromPackage,
        string? profileName,
        IEnumerable<(string TunnelId, string Label)>? tunnelLabels)
    {
        ArgumentNullException.ThrowIfNull(tunnels);
        ArgumentNullException.ThrowIfNull(idOf);
        ArgumentNullException.ThrowIfNull(storedNameOf);
        ArgumentNullException.ThrowIfNull(isLocked);
        ArgumentNullException.ThrowIfNull(isFromPackage);

        var entries = tunnels.ToList();
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null here means no usable list (none given or over the limit), which selects the
        // profile-name path below; an empty but valid list does not.
        var received = ValidateList(tunnelLabels);

        if (received is not null)
        {
            foreach (var item in received)
            {
                var matches = entries
                    .Where(entry => TunnelDisplayName.AreSame(storedNameOf(entry), item.Name))
                    .ToList();
                // A name matching several stored tunnels is ambiguous and labels none of them.
                if (matches.Count == 1 && isFromPackage(matches[0]))
                {
                    labels[idOf(matches[0])] = item.Label;
                }
            }
        }
        else
        {
            var legacyTarget = Validate(profileName);
            if (legacyTarget is not null)
            {
                var target = TargetOf(entries, isLocked, idOf);
                // The target must also come from the package, so a profile name never relabels a
                // locked tunnel the user created.
                if (target is not null && entries.Any(entry =>
                    string.Equals(idOf(entry), target, StringComparison.Ordinal) && isFromPackage(entry)))
                {
                    labels[target] = legacyTarget;
                }
            }
        }

        DropLookAlikes(entries, idOf, storedNameOf, labels);
        return labels;
    }

    /// <summary>
    /// Removing a label changes that tunnel's shown name back to its stored name, which can create
    /// or resolve a look-alike, so the check repeats until a pass removes nothing.
    /// </summary>
    private static void DropLookAlikes<T>(
        List<T> entries,
        Func<T, string> idOf,
        Func<T, string> storedNameOf,
        Dictionary<string, string> labels)
    {
        var changed = true;
        // Terminates because each extra pass requires at least one removal and the label count
        // only shrinks.
        while (changed && labels.Count > 0)
        {
            changed = false;
            // Shown names are computed once per pass so removals within this pass do not affect
            // the comparison order.
            var snapshot = entries
                .Select(entry => (
                    Id: idOf(entry),
                    Name: ShownName(idOf(entry), storedNameOf(entry), labels) ?? idOf(entry)))
                .ToList();

            foreach (var (id, name) in snapshot)
            {
                // Only labelled tunnels lose anything; an unlabelled tunnel that looks like a
                // labelled one causes the label to go, never the tunnel's own name.
                if (labels.ContainsKey(id)
                    && snapshot.Any(other =>
                        !string.Equals(other.Id, id, StringComparison.OrdinalIgnoreCase)
                        && TunnelNameLookAlikes.LookAlike(other.Name, name)))
                {
                    changed |= labels.Remove(id);
                }
            }
        }
    }

    /// <summary>
    /// The tunnel whose label a package may set: the id of the one locked tunnel, or <c>null</c> when
    /// none or several are locked.
    /// </summary>
    public static string? TargetOf<T>(IEnumerable<T> tunnels, Func<T, bool> isLocked, Func<T, string> idOf)
    {
        ArgumentNullException.ThrowIfNull(tunnels);
        ArgumentNullException.ThrowIfNull(isLocked);
        ArgumentNullException.ThrowIfNull(idOf);

        string? target = null;
        foreach (var entry in tunnels)
        {
            if (!isLocked(entry))
            {
                continue;
            }

            // A second locked tunnel makes the target ambiguous, so the loop stops early with no
            // target.
            if (target is not null)
            {
                return null;
            }

            target = idOf(entry);
        }

        return target;
    }

    /// <summary>
    /// Returns the label when the id has one, otherwise the stored name; a null id always yields
    /// the stored name.
    /// </summary>
    public static string? ShownName(string? id, string storedName, IReadOnlyDictionary<string, string> labels)
    {
        ArgumentNullException.ThrowIfNull(labels);
        return id is not null && labels.TryGetValue(id, out var label) ? label : storedName;
    }

    private static string? ValidateName(string? value)
    {
        if (value is null)
        {
            return null;
        }

        var normalized = TunnelDisplayName.Normalize(value);
        return TunnelDisplayName.IsValid(normalized) ? normalized : null;
    }
}
