using System.Diagnostics.CodeAnalysis;

namespace ZalnoRia.Core;

public static class GenericExtensions
{

    /// <summary>
    /// Returns <c>true</c> if the collection is null, empty, or contains only whitespace.
    /// For IEnumerable&lt;char&gt;, blank or whitespace-only content is treated as empty.
    /// </summary>
    public static bool IsEmpty<T>([NotNullWhen(false)] this IEnumerable<T>? collection)
    {
        var isNullOrEmpty = collection == null || collection.Any() == false;
        if (isNullOrEmpty)
            return true;

        // Only character sequences get the whitespace check; any other non-empty collection is
        // non-empty.
        if (typeof(T) != typeof(char))
            return false;

        isNullOrEmpty = string.IsNullOrEmpty(collection.ToStringX()?.Trim());
        return isNullOrEmpty;
    }

    public static bool IsNotEmpty<T>([NotNullWhen(true)] this IEnumerable<T>? collection) => !collection.IsEmpty();

    public static bool IsAnyNull<T>([NotNullWhen(false)] this IEnumerable<T>? collection)
    {
        // A null collection is treated as containing null.
        return collection == null || collection.Any(item => item == null);
    }

    public static bool IsAllNull<T>(this IEnumerable<T> collection)
    {
        return collection.All(x => x == null);
    }

    /// <summary>
    /// Only disposes when the runtime type implements IDisposable; other values are ignored.
    /// </summary>
    public static void DisposeIfDisposable<T>(this T thing)
    {
        if (thing is IDisposable disposable)
            disposable.Dispose();
    }
}
