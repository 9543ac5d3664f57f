using FENDANIA.App.Models;
using FENDANIA.PrivilegedOperations;
using Microsoft.Win32.TaskScheduler;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Keeps the account's daily automatic-update task and the scheduled-integration record in step.
/// Tasks of released versions (the legacy stores) are read to carry their settings over and are
/// removed once the current task is written. A task in the same place that runs as another
/// account, logon type or run level is not this account's and is never changed or deleted.
/// </summary>
public sealed class AutomaticUpdateTaskRegistration : IAutomaticUpdateTaskRegistration
{
    private const string InstalledScope = "installed";
    private const string PortableScope = "portable";

    private static readonly IAutomaticUpdateEditionProvider EditionProvider =
        new ClientBuildAutomaticUpdateEditionProvider();

    private readonly ScheduledIntegration _integration;
    private readonly IAutomaticUpdateTaskStore _current;
    private readonly AutomaticUpdateProductIdentity _identity;
    private readonly IReadOnlyList<IAutomaticUpdateTaskStore> _legacy;

    public AutomaticUpdateTaskRegistration(
        IScheduledIntegrationStore integrationStore,
        IAutomaticUpdateTaskStore current,
        AutomaticUpdateProductIdentity identity,
        IReadOnlyList<IAutomaticUpdateTaskStore> legacy)
    {
        _integration = new ScheduledIntegration(
            integrationStore ?? throw new ArgumentNullException(nameof(integrationStore)));
        _current = current ?? throw new ArgumentNullException(nameof(current));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _legacy = legacy ?? throw new ArgumentNullException(nameof(legacy));
    }

    private string OwnedTaskPath => _current.Authority.FolderPath + "\\" + _current.Authority.TaskName;

    /// <summary>
    /// The record decides the state; a record whose task is gone, or belongs to another account,
    /// is Missing. A task that cannot be read gives Unknown.
    /// </summary>
    public AutomaticUpdateTaskStatus Evaluate(string currentRunExecutablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currentRunExecutablePath);
        AutomaticUpdateTaskLoadResult task = _current.Load();
        if (task.State == AutomaticUpdateTaskLoadState.Unavailable)
        {
            return new(ScheduledIntegrationState.Unknown, ownedTaskPath: null, definition: null, requiresCanonicalRewrite: false);
        }

        bool owned = IsOwned(task, _current.Authority);
        ScheduledIntegrationState state = _integration.Evaluate(currentRunExecutablePath).State;
        if (state == ScheduledIntegrationState.Valid && !owned)
        {
            state = ScheduledIntegrationState.Missing;
        }

        return owned
            ? new(state, OwnedTaskPath, task.Definition, task.RequiresCanonicalRewrite)
            : new(state, ownedTaskPath: null, definition: null, requiresCanonicalRewrite: false);
    }

    /// <summary>
    /// Writes the current task from the request, records the executable it runs, and removes the
    /// released tasks. With PreserveReleasedTaskState the settings come from the current task, or
    /// else from the first released one; when neither exists nothing is written.
    /// </summary>
    public AutomaticUpdateTaskStatus Reconcile(AutomaticUpdateTaskOptions request)
    {
        ArgumentNullException.ThrowIfNull(request);
        AutomaticUpdateTaskLoadResult task = _current.Load();
        if (task.State == AutomaticUpdateTaskLoadState.Unavailable)
        {
            throw new InvalidOperationException("The automatic-update task cannot be read.");
        }

        if (task.State == AutomaticUpdateTaskLoadState.Loaded && !IsOwned(task, _current.Authority))
        {
            throw new InvalidOperationException("The automatic-update task belongs to another account.");
        }

        AutomaticUpdateTaskOptions? wanted = request.PreserveReleasedTaskState
            ? ReadReleasedOptions(task)
            : request;
        if (wanted is null)
        {
            return new(ScheduledIntegrationState.NotRegistered, ownedTaskPath: null, definition: null, requiresCanonicalRewrite: false);
        }

        _current.Save(CreateDefinition(wanted));
        task = _current.Load();
        string executablePath = task.Definition?.Path
            ?? throw new InvalidOperationException("The automatic-update task was not saved.");
        _integration.Register(
            EditionProvider.GetEdition(executablePath),
            executablePath,
            authorizePrivilegedOperations: false);

        foreach (IAutomaticUpdateTaskStore legacy in _legacy)
        {
            if (IsOwned(legacy.Load(), legacy.Authority))
            {
                legacy.Delete();
            }
        }

        return new(
            _integration.Evaluate(executablePath).State,
            OwnedTaskPath,
            task.Definition,
            task.RequiresCanonicalRewrite);
    }

    /// <summary>
    /// A registration another copy of the program made (Moved) is left to that copy. Otherwise
    /// this account's current and released tasks and the record are removed.
    /// </summary>
    public void Remove(string currentRunExecutablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currentRunExecutablePath);
        if (_integration.Evaluate(currentRunExecutablePath).State == ScheduledIntegrationState.Moved)
        {
            return;
        }

        foreach (IAutomaticUpdateTaskStore store in _legacy.Prepend(_current))
        {
            if (IsOwned(store.Load(), store.Authority))
            {
                store.Delete();
            }
        }

        _integration.Remove();
    }

    public void Dispose()
    {
        _current.Dispose();
        foreach (IAutomaticUpdateTaskStore legacy in _legacy)
        {
            legacy.Dispose();
        }
    }

    /// <summary>
    /// The scheduled command line ScheduledClientInvocation parses: both lists are always checked,
    /// and the lists that may be updated follow --applyupdates.
    /// </summary>
    internal static string CreateArguments(bool updateInstalledApps, bool updatePortableApps)
    {
        var arguments = new List<string> { ScheduledClientInvocation.ModeArgument, InstalledScope, PortableScope };
        if (updateInstalledApps || updatePortableApps)
        {
            arguments.Add(ScheduledClientInvocation.ApplyUpdatesArgument);
            if (updateInstalledApps)
            {
                arguments.Add(InstalledScope);
            }

            if (updatePortableApps)
            {
                arguments.Add(PortableScope);
            }
        }

        return string.Join(' ', arguments);
    }

    /// <summary>
    /// The task runs as the authority's account with its current run level (the released level
    /// when it has none); the executable and working folder are the store's own.
    /// </summary>
    private AppTaskDefinition CreateDefinition(AutomaticUpdateTaskOptions options)
    {
        AutomaticUpdateTaskAuthority authority = _current.Authority;
        return new AppTaskDefinition
        {
            TaskName = authority.TaskName,
            Author = _identity.ProductName,
            Enabled = options.Enabled,
            Arguments = CreateArguments(options.UpdateInstalledApps, options.UpdatePortableApps),
            RunLevel = authority.CurrentRunLevel ?? authority.ReleasedRunLevel,
            PrincipalLogonType = authority.LogonType,
            PrincipalUserId = authority.PrincipalUserSid,
            MultipleInstances = TaskInstancesPolicy.IgnoreNew,
            DaysInterval = options.IntervalDays,
            StartBoundary = options.StartBoundary,
            RunOnlyIfIdle = options.OnlyWhenIdle,
            StartWhenAvailable = true,
            AllowDemandStart = true,
            TriggerEnabled = true,
        };
    }

    /// <summary>
    /// Released tasks ran either the scheduled command line or the older
    /// /CHECKAPPUPDATES /INSTALLED /PORTABLE one, whose lists were updated automatically.
    /// </summary>
    private AutomaticUpdateTaskOptions? ReadReleasedOptions(AutomaticUpdateTaskLoadResult current)
    {
        AppTaskDefinition? released = current.State == AutomaticUpdateTaskLoadState.Loaded
            ? current.Definition
            : _legacy
                .Select(store => (Store: store, Task: store.Load()))
                .FirstOrDefault(entry => IsOwned(entry.Task, entry.Store.Authority))
                .Task?.Definition;
        if (released is null)
        {
            return null;
        }

        string[] arguments = (released.Arguments ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool updateInstalled;
        bool updatePortable;
        if (ScheduledClientInvocation.TryParseArguments(arguments, out ScheduledClientInvocation? invocation))
        {
            ScheduledUpdateSelection scopes = ScheduledUpdateSelectionContract.GetAutomaticUpdateScopes(invocation!.Selection);
            updateInstalled = scopes.HasFlag(ScheduledUpdateSelection.Installed);
            updatePortable = scopes.HasFlag(ScheduledUpdateSelection.Portable);
        }
        else
        {
            updateInstalled = arguments.Contains("/" + StartupVariables.INSTALLED, StringComparer.OrdinalIgnoreCase);
            updatePortable = arguments.Contains("/" + StartupVariables.PORTABLE, StringComparer.OrdinalIgnoreCase);
        }

        return new AutomaticUpdateTaskOptions(
            released.Enabled && released.TriggerEnabled,
            updateInstalled,
            updatePortable,
            released.DaysInterval ?? 1,
            released.StartBoundary ?? DateTime.Today,
            released.RunOnlyIfIdle);
    }

    /// <summary>
    /// The task must run as the authority's account and logon type, at the run level this
    /// release writes or the one the released version wrote.
    /// </summary>
    private static bool IsOwned(AutomaticUpdateTaskLoadResult task, AutomaticUpdateTaskAuthority authority) =>
        task.State == AutomaticUpdateTaskLoadState.Loaded
        && task.Definition is { } definition
        && string.Equals(definition.OwnerSid, authority.PrincipalUserSid, StringComparison.OrdinalIgnoreCase)
        && definition.PrincipalLogonType == authority.LogonType
        && (definition.RunLevel == authority.CurrentRunLevel || definition.RunLevel == authority.ReleasedRunLevel);
}
