namespace FENDANIA.App.Models;

/// <summary>A cached app list as restored: its revision, its rows and whether it may seed the list.</summary>
public sealed record CacheSeed<T>(long Revision, IReadOnlyList<T> Rows, bool IsValid);

/// <summary>A task that runs daily at a time; HasChanged marks a change not yet saved or scheduled.</summary>
public interface IDailyTask
{
    bool HasChanged { get; set; }
    bool IsEnabled { get; set; }
    bool OnlyWhenIdle { get; set; }
    short IntervalDays { get; set; }
    DateTime Time { get; set; }
}

/// <summary>An action run on an app.</summary>
public enum QIActionType
{
    Uninstall
}
