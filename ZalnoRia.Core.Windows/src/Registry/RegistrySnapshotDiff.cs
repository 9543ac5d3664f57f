namespace ZalnoRia.Core.Windows.Registry;

/// <summary>
/// Pure key-set diff used by the snapshot registry monitor. No COM/Win32 state so it is unit
/// testable: feed two <c>path→LastWriteTime</c> maps and assert added/removed/modified.
/// </summary>
public static class RegistrySnapshotDiff
{
    /// <summary>
    /// Classifies the keys that changed between <paramref name="previous"/> and
    /// <paramref name="current"/>. Paths are compared using the maps' own comparers.
    /// </summary>
    public static RegistryChangeSet Diff(
        IReadOnlyDictionary<string, DateTime> previous,
        IReadOnlyDictionary<string, DateTime> current)
    {
        // Both maps are required; an empty map is valid and makes every key of the other side
        // added or removed.
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        var added = new List<string>();
        var removed = new List<string>();
        var modified = new List<string>();

        foreach (var keyValuePair in current)
        {
            // A key present in both maps with an equal last-write time counts as unchanged, so two
            // writes within the same timestamp go unnoticed.
            if (!previous.TryGetValue(keyValuePair.Key, out var previousWrite))
                added.Add(keyValuePair.Key);
            else if (previousWrite != keyValuePair.Value)
                modified.Add(keyValuePair.Key);
        }

        foreach (var key in previous.Keys)
        {
            if (!current.ContainsKey(key))
                removed.Add(key);
        }

        // Returning the shared empty set lets callers test IsEmpty and skip raising Changed.
        if (added.Count == 0 && removed.Count == 0 && modified.Count == 0)
            return RegistryChangeSet.Empty;

        return new RegistryChangeSet(added, removed, modified);
    }
}
