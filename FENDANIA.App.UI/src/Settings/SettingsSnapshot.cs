using FENDANIA.PrivilegedOperations;
using ZalnoRia.Core;

namespace FENDANIA.App.UI.Settings;

/// <summary>
/// The committed settings: the user settings as they are stored (name → invariant text) and the
/// owned tasks (start with Windows, daily updates) as last applied. Two snapshots are equal when
/// every stored value and the task choices match.
/// </summary>
public sealed record SettingsSnapshot(
    IReadOnlyDictionary<string, string> Values,
    OwnedTaskConfigurationChoices OwnedTasks)
{
    /// <summary>The stored value converted to T, or the default when it is missing or doesn't convert.</summary>
    public T Get<T>(string name, T defaultValue)
        => Values.TryGetValue(name, out var value) ? value.ConvertTo(defaultValue) : defaultValue;

    /// <summary>Whether any of the named values differs from the other snapshot's.</summary>
    public bool Differs(SettingsSnapshot other, params string[] names)
        => names.Any(name => Values.GetValueOrDefault(name) != other.Values.GetValueOrDefault(name));

    public bool Equals(SettingsSnapshot? other)
        => other is not null
           && OwnedTasks == other.OwnedTasks
           && Values.Count == other.Values.Count
           && !Differs(other, Values.Keys.ToArray());

    public override int GetHashCode() => HashCode.Combine(Values.Count, OwnedTasks);
}
