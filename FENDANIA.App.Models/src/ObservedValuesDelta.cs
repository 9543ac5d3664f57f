/*
 * Collects the names of properties changed during a merge as a set, so a repeated name counts
 * once, and HasChanges turns true after the first name is added.
 */
using System.Collections.Generic;

namespace FENDANIA.App.Models;

public sealed class ObservedValuesDelta
{
    private readonly HashSet<string> _changedProperties = new();

    public IReadOnlyCollection<string> ChangedProperties => _changedProperties;
    public bool HasChanges => _changedProperties.Count > 0;

    internal void Add(params string[] propertyNames)
    {
        foreach (string propertyName in propertyNames)
        {
            _changedProperties.Add(propertyName);
        }
    }
}
