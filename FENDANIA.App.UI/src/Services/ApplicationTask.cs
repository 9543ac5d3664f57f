using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;
using ScheduledTask = Microsoft.Win32.TaskScheduler.Task;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// One application task in its own Task Scheduler folder. The constructor fixes where the task
/// lives and what it runs; AppTask holds the settings SaveTask writes and MapAppTaskDefinition
/// reads back from the registered task.
/// </summary>
public sealed class ApplicationTask : IApplicationTask
{
    /// <summary>
    /// The application's task folder under the root. The per-user automatic-update task lives in
    /// the same name plus " User".
    /// </summary>
    public const string AppTaskFolderName = "QI";

    public const string UserTaskFolderSuffix = " User";

    private readonly string _folderName;
    private readonly string _author;
    private readonly string _description;
    private readonly string? _workingDirectory;
    private readonly TimeSpan? _delayedStart;

    /// <summary>
    /// Creates a task in the application's folder that runs the current executable from its own
    /// folder, at logon or daily.
    /// </summary>
    public ApplicationTask(
        bool isRunAdmin,
        string author,
        string taskName,
        string description,
        string? arguments = null,
        bool runAtLogon = false)
        : this(
            isRunAdmin,
            name: author,
            taskName: taskName,
            description: description,
            delayedStart: null,
            isStartOnConnectedAvailable: false,
            startBoundaryExecutePath: Environment.ProcessPath
                ?? throw new InvalidOperationException(
                    "The QuickInstaller executable path is unavailable for the scheduled task."),
            appDirectory: Path.GetDirectoryName(Environment.ProcessPath),
            folderName: AppTaskFolderName)
    {
        TaskExecArguments = arguments ?? string.Empty;
        AppTask.Arguments = arguments;
        AppTask.RunAtLogon = runAtLogon;
    }

    /// <summary>
    /// The delay is the logon delay of a logon task and the random delay of a daily task;
    /// isStartOnConnectedAvailable runs the task only while a network connection is available.
    /// </summary>
    public ApplicationTask(
        bool isRunAdmin,
        string name,
        string taskName,
        string description,
        TimeSpan? delayedStart,
        bool isStartOnConnectedAvailable,
        string startBoundaryExecutePath,
        string? appDirectory,
        string folderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskName);
        ArgumentException.ThrowIfNullOrWhiteSpace(startBoundaryExecutePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(folderName);
        _folderName = folderName;
        _author = name;
        _description = description;
        _workingDirectory = appDirectory;
        _delayedStart = delayedStart;
        TaskName = taskName;
        TaskFolderPath = "\\" + folderName;
        TaskExePath = startBoundaryExecutePath;
        AppTask = new AppTaskDefinition
        {
            TaskName = taskName,
            Enabled = true,
            Description = description,
            Author = name,
            Path = startBoundaryExecutePath,
            WorkingDirectory = appDirectory,
            RunLevel = isRunAdmin ? TaskRunLevel.Highest : TaskRunLevel.LUA,
            RunOnlyIfNetworkAvailable = isStartOnConnectedAvailable,
            AllowDemandStart = true,
            TriggerEnabled = true,
            DaysInterval = 1,
        };
    }

    public AppTaskDefinition AppTask { get; set; }

    /// <summary>
    /// The registered task after GetTask or SaveTask; null while no such task exists.
    /// </summary>
    public ScheduledTask? Task { get; private set; }

    public string TaskExecArguments { get; } = string.Empty;

    public string TaskExePath { get; }

    public string TaskFolderPath { get; }

    public string TaskName { get; }

    public void GetTask()
    {
        Task?.Dispose();
        Task = TaskService.Instance.GetTask(TaskFolderPath + "\\" + TaskName);
    }

    /// <summary>
    /// Registers AppTask under this task's folder and name, creating the folder when needed and
    /// replacing a task already there. Path, working folder, description and author that AppTask
    /// leaves unset come from the constructor.
    /// </summary>
    public bool SaveTask()
    {
        using TaskDefinition definition = TaskService.Instance.NewTask();
        definition.RegistrationInfo.Author = AppTask.Author ?? _author;
        definition.RegistrationInfo.Description = AppTask.Description ?? _description;
        definition.Principal.RunLevel = AppTask.RunLevel;
        definition.Principal.LogonType = AppTask.PrincipalLogonType;
        definition.Principal.UserId = AppTask.PrincipalUserId;

        TaskSettings settings = definition.Settings;
        settings.Enabled = AppTask.Enabled;
        settings.MultipleInstances = AppTask.MultipleInstances;
        settings.ExecutionTimeLimit = AppTask.ExecutionTimeLimit;
        settings.AllowHardTerminate = AppTask.AllowHardTerminate;
        settings.DisallowStartIfOnBatteries = AppTask.DisallowStartIfOnBatteries;
        settings.StopIfGoingOnBatteries = AppTask.StopIfGoingOnBatteries;
        settings.RunOnlyIfNetworkAvailable = AppTask.RunOnlyIfNetworkAvailable;
        settings.RunOnlyIfIdle = AppTask.RunOnlyIfIdle;
        settings.StartWhenAvailable = AppTask.StartWhenAvailable;
        settings.AllowDemandStart = AppTask.AllowDemandStart;
        settings.IdleSettings.IdleDuration = AppTask.IdleDuration;
        settings.IdleSettings.WaitTimeout = AppTask.WaitTimeout;
        settings.IdleSettings.RestartOnIdle = AppTask.RestartOnIdle;
        settings.IdleSettings.StopOnIdleEnd = AppTask.StopOnIdleEnd;

        Trigger trigger = AppTask.RunAtLogon
            ? new LogonTrigger { UserId = AppTask.UserId, Delay = _delayedStart ?? TimeSpan.Zero }
            : new DailyTrigger(AppTask.DaysInterval ?? 1)
            {
                StartBoundary = AppTask.StartBoundary ?? DateTime.Today,
                RandomDelay = _delayedStart ?? TimeSpan.Zero,
            };
        trigger.Enabled = AppTask.TriggerEnabled;
        definition.Triggers.Add(trigger);
        definition.Actions.Add(new ExecAction(
            AppTask.Path ?? TaskExePath,
            AppTask.Arguments,
            AppTask.WorkingDirectory ?? _workingDirectory));

        using TaskFolder folder = TaskService.Instance.GetFolder(TaskFolderPath)
            ?? TaskService.Instance.RootFolder.CreateFolder(_folderName, null, false);
        Task?.Dispose();
        Task = folder.RegisterTaskDefinition(
            TaskName,
            definition,
            TaskCreation.CreateOrUpdate,
            AppTask.PrincipalUserId,
            null,
            AppTask.PrincipalLogonType);
        return Task is not null;
    }

    public void DeleteTask()
    {
        using TaskFolder? folder = TaskService.Instance.GetFolder(TaskFolderPath);
        folder?.DeleteTask(TaskName, false);
        Task?.Dispose();
        Task = null;
    }

    /// <summary>
    /// Reads the loaded task into AppTask: its first exec action and first trigger, whatever the
    /// task holds besides. False when no task is loaded, it runs no program, or it cannot be read.
    /// OwnerSid is the SID of the account the task runs as.
    /// </summary>
    public bool MapAppTaskDefinition()
    {
        if (Task is null)
        {
            return false;
        }

        try
        {
            TaskDefinition definition = Task.Definition;
            ExecAction? action = definition.Actions.OfType<ExecAction>().FirstOrDefault();
            if (action is null)
            {
                return false;
            }

            Trigger? trigger = definition.Triggers.FirstOrDefault();
            TaskSettings settings = definition.Settings;
            AppTask = new AppTaskDefinition
            {
                TaskName = Task.Name,
                Enabled = settings.Enabled,
                Description = definition.RegistrationInfo.Description,
                Author = definition.RegistrationInfo.Author,
                RunAtLogon = trigger is LogonTrigger,
                Path = action.Path,
                RunLevel = definition.Principal.RunLevel,
                WorkingDirectory = action.WorkingDirectory,
                Arguments = action.Arguments,
                MultipleInstances = settings.MultipleInstances,
                ExecutionTimeLimit = settings.ExecutionTimeLimit,
                AllowHardTerminate = settings.AllowHardTerminate,
                DisallowStartIfOnBatteries = settings.DisallowStartIfOnBatteries,
                IdleDuration = settings.IdleSettings.IdleDuration,
                WaitTimeout = settings.IdleSettings.WaitTimeout,
                RestartOnIdle = settings.IdleSettings.RestartOnIdle,
                StopOnIdleEnd = settings.IdleSettings.StopOnIdleEnd,
                UserId = (trigger as LogonTrigger)?.UserId,
                RunOnlyIfNetworkAvailable = settings.RunOnlyIfNetworkAvailable,
                RunOnlyIfIdle = settings.RunOnlyIfIdle,
                StartWhenAvailable = settings.StartWhenAvailable,
                PrincipalLogonType = definition.Principal.LogonType,
                PrincipalUserId = definition.Principal.UserId,
                DaysInterval = (trigger as DailyTrigger)?.DaysInterval,
                StartBoundary = trigger?.StartBoundary,
                StopIfGoingOnBatteries = settings.StopIfGoingOnBatteries,
                AllowDemandStart = settings.AllowDemandStart,
                TriggerEnabled = trigger?.Enabled ?? false,
                OwnerSid = ToSid(definition.Principal.UserId),
            };
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or COMException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        Task?.Dispose();
        Task = null;
    }

    /// <summary>
    /// Deletes the application's task folder and its per-user automatic-update folder with every
    /// task in them. A folder that does not exist is skipped.
    /// </summary>
    public static void DeleteAppTaskFolder()
    {
        foreach (string folderName in new[] { AppTaskFolderName, AppTaskFolderName + UserTaskFolderSuffix })
        {
            using TaskFolder? folder = TaskService.Instance.GetFolder("\\" + folderName);
            if (folder is null)
            {
                continue;
            }

            // The names are collected first, so no task is deleted while the folder is enumerated.
            foreach (string taskName in folder.Tasks.Select(task => task.Name).ToArray())
            {
                folder.DeleteTask(taskName, false);
            }

            TaskService.Instance.RootFolder.DeleteFolder(folderName, false);
        }
    }

    /// <summary>
    /// A task principal may be stored as a SID or as an account name; both give the SID, and an
    /// account Windows cannot map gives null.
    /// </summary>
    private static string? ToSid(string? account)
    {
        if (string.IsNullOrWhiteSpace(account))
        {
            return null;
        }

        try
        {
            return new SecurityIdentifier(account).Value;
        }
        catch (ArgumentException)
        {
        }

        try
        {
            return new NTAccount(account).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
