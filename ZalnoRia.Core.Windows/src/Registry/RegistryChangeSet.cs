using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalnoRia.Core.Windows.Registry;

/// <summary>
/// Unified registry change event.
/// Provides a set of changed/added/removed registry keys.
/// </summary>
public sealed class RegistryChangeSet
{
    public RegistryChangeSet(
        IReadOnlyList<string> added,
        IReadOnlyList<string> removed,
        IReadOnlyList<string> modified)
    {
        // Null arguments become empty arrays, so Added, Removed and Modified are never null and
        // IsEmpty and AllKeys need no null checks.
        Added    = added    ?? Array.Empty<string>();
        Removed  = removed  ?? Array.Empty<string>();
        Modified = modified ?? Array.Empty<string>();
    }

    /// <summary>Registry keys that were created.</summary>
    public IReadOnlyList<string> Added { get; }

    /// <summary>Registry keys that were deleted.</summary>
    public IReadOnlyList<string> Removed { get; }

    /// <summary>Registry keys whose values were modified.</summary>
    public IReadOnlyList<string> Modified { get; }

    /// <summary>True if no change was detected.</summary>
    public bool IsEmpty => Added.Count == 0 && Removed.Count == 0 && Modified.Count == 0;

    /// <summary>
    /// Counts only, keys are not listed; for example 2 added, 0 removed, 1 modified gives
    /// "RegistryChangeSet(+2 -0 ~1)".
    /// </summary>
    public override string ToString()
        => $"RegistryChangeSet(+{Added.Count} -{Removed.Count} ~{Modified.Count})";

    /// <summary>Combined set of all changed keys (added + removed + modified), de-duplicated.</summary>
    public IEnumerable<string> AllKeys
        => Added.Concat(Removed).Concat(Modified).Distinct();

    /// <summary>
    /// Shared instance with no keys; since lists are never null and the properties have no setters,
    /// callers can reuse it instead of allocating a new empty set.
    /// </summary>
    public static RegistryChangeSet Empty { get; } =
        new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
}
