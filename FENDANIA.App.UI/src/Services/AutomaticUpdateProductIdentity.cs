namespace FENDANIA.App.UI.Services;

/// <summary>
/// The names the automatic-update task is registered under: the product (task author), the task
/// root folder name without a backslash (for example "QI"), the root name earlier releases used,
/// and the check task's name.
/// </summary>
public sealed record AutomaticUpdateProductIdentity(
    string ProductName,
    string TaskRootName,
    string ReleasedTaskRootName,
    string CheckTaskName);
