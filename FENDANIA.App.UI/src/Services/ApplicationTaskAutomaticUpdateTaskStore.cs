/*
 * Adapts one scheduled-task object to the automatic-update task store; the reader's factory is
 * called once, in the constructor, and that one object serves every later Load, Save and Delete
 * until Dispose releases it. Construction first requires the authority, the reader and the created
 * task to name the same folder path and task name. Load then reports one of three outcomes: not
 * found, unavailable, or loaded. A loaded result carries a flag asking for a canonical rewrite
 * when the stored definition is not exactly one exec action with one daily trigger.
 */
using Microsoft.Win32.TaskScheduler;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Bounded adapter over the existing scheduled-task writer/reader. It can save or remove
/// only the exact owned-folder/task-name authority supplied by the trusted caller.
/// The wrapped task object is disposed deterministically.
/// </summary>
public sealed class ApplicationTaskAutomaticUpdateTaskStore :
    IAutomaticUpdateTaskStore
{
    private readonly IApplicationTask _applicationTask;

    public ApplicationTaskAutomaticUpdateTaskStore(
        ApplicationTaskReader reader,
        AutomaticUpdateTaskAuthority authority)
    {
        reader = reader ?? throw new ArgumentNullException(nameof(reader));
        Authority = authority ?? throw new ArgumentNullException(nameof(authority));

        // Ordinal comparison is case-sensitive, so a folder path or task name that differs only in
        // letter case is rejected rather than treated as the same task.
        if (!reader.TaskFolderPath.Equals(
                authority.FolderPath,
                StringComparison.Ordinal) ||
            !reader.TaskName.Equals(authority.TaskName, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The scheduled-task reader does not match its expected owned-task authority.",
                nameof(authority));
        }

        _applicationTask = reader.Create();
        // The object that Create returns is checked as well, because the reader's declared names
        // alone do not bind what its factory produces.
        if (!_applicationTask.TaskFolderPath.Equals(
                reader.TaskFolderPath,
                StringComparison.Ordinal) ||
            !_applicationTask.TaskName.Equals(reader.TaskName, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The scheduled-task reader does not match its declared owned-task identity.",
                nameof(reader));
        }
    }

    public AutomaticUpdateTaskAuthority Authority { get; }

    public static ApplicationTaskAutomaticUpdateTaskStore ForOwnedFolder(
        ApplicationTaskReader reader,
        AutomaticUpdateTaskAuthority authority) =>
        new(reader, authority);

    public AutomaticUpdateTaskLoadResult Load()
    {
        // GetTask refreshes Task before the null check. A missing task returns the shared NotFound
        // result without any mapping.
        _applicationTask.GetTask();
        if (_applicationTask.Task is null)
        {
            return AutomaticUpdateTaskLoadResult.NotFound;
        }

        TaskDefinition definition = _applicationTask.Task.Definition;
        // The counts come from the raw definition. For example, one ExecAction and one
        // DailyTrigger pass. Two triggers with one of them daily (2, 1) fail, so the loaded result
        // sets requiresCanonicalRewrite.
        bool hasExpectedShape = HasExpectedDefinitionShape(
            definition.Actions.Count,
            definition.Actions.OfType<ExecAction>().Count(),
            definition.Triggers.Count,
            definition.Triggers.OfType<DailyTrigger>().Count());

        // Only a successful mapping yields Loaded, and AppTask is then taken as set. A failed
        // mapping returns Unavailable even when the shape check passed.
        bool mapped = _applicationTask.MapAppTaskDefinition();
        return mapped
            ? AutomaticUpdateTaskLoadResult.Loaded(
                _applicationTask.AppTask!,
                requiresCanonicalRewrite: !hasExpectedShape)
            : AutomaticUpdateTaskLoadResult.Unavailable;
    }

    internal static bool HasExpectedTriggerShape(int triggerCount, int dailyTriggerCount) =>
        triggerCount == 1 && dailyTriggerCount == 1;

    /// <summary>
    /// All four counts must equal one: a single action that is an ExecAction and a single trigger
    /// that is a DailyTrigger. Zero or extra entries of either kind fail.
    /// </summary>
    internal static bool HasExpectedDefinitionShape(
        int actionCount,
        int execActionCount,
        int triggerCount,
        int dailyTriggerCount) =>
        actionCount == 1 &&
        execActionCount == 1 &&
        HasExpectedTriggerShape(triggerCount, dailyTriggerCount);

    public void Save(AppTaskDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The definition is written under the folder and name fixed at construction, with no shape
        // check on this path.
        _applicationTask.AppTask = definition;
        _applicationTask.SaveTask();
    }

    public void Delete()
    {
        // The task is reloaded first, so DeleteTask is called only when a task is actually found.
        _applicationTask.GetTask();
        if (_applicationTask.Task is not null)
        {
            _applicationTask.DeleteTask();
        }
    }

    public void Dispose() => _applicationTask.Dispose();
}
