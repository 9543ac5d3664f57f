namespace FENDANIA.App.UI.Services;

/// <summary>
/// The wanted daily automatic-update task: whether it runs, which lists it may update, every how
/// many days and at what time of day (StartBoundary's TimeOfDay), and only when the computer is
/// idle. PreserveReleasedTaskState asks to keep the settings of the task already registered
/// instead of these values.
/// </summary>
public sealed record AutomaticUpdateTaskOptions(
    bool Enabled,
    bool UpdateInstalledApps,
    bool UpdatePortableApps,
    short IntervalDays,
    DateTime StartBoundary,
    bool OnlyWhenIdle,
    bool PreserveReleasedTaskState = false);
