namespace FENDANIA.App.UI.Services;

/// <summary>
/// A named scheduled-task reader factory for one already-established owned-folder
/// authority. The reader remains unopened until
/// <see cref="ApplicationTaskAutomaticUpdateTaskStore"/> deliberately loads it.
/// </summary>
public sealed class ApplicationTaskReader
{
    private readonly Func<IApplicationTask> _create;

    /// <summary>
    /// Both names must be non-blank and are kept as given. The store compares them ordinally
    /// against its authority, so case and spacing must match exactly.
    /// </summary>
    public ApplicationTaskReader(
        string taskFolderPath,
        string taskName,
        Func<IApplicationTask> create)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskFolderPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(taskName);
        TaskFolderPath = taskFolderPath;
        TaskName = taskName;
        _create = create ?? throw new ArgumentNullException(nameof(create));
    }

    public string TaskFolderPath { get; }

    public string TaskName { get; }

    /// <summary>
    /// Each call runs the factory again. A null result throws instead of handing back a missing
    /// reader.
    /// </summary>
    public IApplicationTask Create() =>
        _create() ?? throw new InvalidOperationException(
            "The scheduled-task reader factory returned no reader.");
}
