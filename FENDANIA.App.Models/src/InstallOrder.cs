/*
 * Wraps an array of values and enumerates them in the order they were passed, most preferred
 * first.
 */
using System.Collections;

namespace FENDANIA.App.Models;

/// <summary>Values in the order of preference.</summary>
public sealed class InstallOrder<T>(params T[] values) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)values).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
