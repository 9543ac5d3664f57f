/*
 * Applies automatic-update and owned-task settings that need administrator rights, by one of two
 * routes fixed at construction. One route hands the choices to a privileged-operation client. The
 * other relaunches the current executable through the "runas" verb with --configure-update-task
 * and one switch per setting, then waits for it to exit. The synchronous methods block on their
 * async counterparts. The relaunch route reads the caller's SID and local application data folder
 * in this process, turns exit code 0 into Succeeded and any other code into Failed, and turns a
 * declined elevation prompt into Cancelled.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

public sealed class ElevatedAutomaticUpdateTaskConfigurator : IAutomaticUpdateTaskConfigurator
{
    private const string ConfigureArgument = "--configure-update-task";
    /// <summary>
    /// Native error code of the Win32Exception that RunElevatedSelfAsync turns into a Cancelled
    /// result, reported as declined administrator permission.
    /// </summary>
    private const int ErrorCancelled = 1223;
    /// <summary>
    /// Set only by the internal constructor, which the parameterless one calls with Process.Start;
    /// only the relaunch route uses it.
    /// </summary>
    private readonly Func<ProcessStartInfo, Process?> _startProcess;
    /// <summary>
    /// When set, every configure call goes to this client and no process is launched.
    /// </summary>
    private readonly IPrivilegedOperationClient? _privilegedOperations;

    public ElevatedAutomaticUpdateTaskConfigurator()
        : this(Process.Start)
    {
    }

    internal ElevatedAutomaticUpdateTaskConfigurator(
        Func<ProcessStartInfo, Process?> startProcess)
    {
        _startProcess = startProcess ?? throw new ArgumentNullException(nameof(startProcess));
    }

    public ElevatedAutomaticUpdateTaskConfigurator(
        IPrivilegedOperationClient privilegedOperations)
    {
        _privilegedOperations = privilegedOperations
            ?? throw new ArgumentNullException(nameof(privilegedOperations));
    }

    /// <summary>
    /// Blocks on ConfigureAsync; GetResult rethrows the original exception rather than an
    /// AggregateException.
    /// </summary>
    public PrivilegedExecutionResult Configure(
        AutomaticUpdateTaskOptions request,
        PrivilegedHostLifetime hostLifetime)
        => ConfigureAsync(request, hostLifetime, CancellationToken.None)
            .GetAwaiter()
            .GetResult();

    public async Task<PrivilegedExecutionResult> ConfigureAsync(
        AutomaticUpdateTaskOptions request,
        PrivilegedHostLifetime hostLifetime,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // IsDefined rejects integers cast to the enum that match no declared member, before either
        // route does any work.
        if (!Enum.IsDefined(hostLifetime))
        {
            throw new ArgumentOutOfRangeException(nameof(hostLifetime));
        }

        if (_privilegedOperations is not null)
        {
            // PreserveReleasedTaskState wins over Enabled: when it is set, the daily task is left
            // as it is, whatever Enabled says.
            var dailyState = request.PreserveReleasedTaskState
                ? OwnedTaskDesiredState.Preserve
                : request.Enabled
                    ? OwnedTaskDesiredState.Enabled
                    : OwnedTaskDesiredState.Disabled;
            // Autostart is passed as Preserve, so this path touches only the daily task. The start
            // minute truncates the time of day: 03:30:45 is 210.75 minutes, cast to 210.
            return await ConfigureOwnedTasksAsync(
                new OwnedTaskConfigurationChoices(
                    OwnedTaskDesiredState.Preserve,
                    dailyState,
                    request.UpdateInstalledApps,
                    request.UpdatePortableApps,
                    request.IntervalDays,
                    checked((int)request.StartBoundary.TimeOfDay.TotalMinutes),
                    request.OnlyWhenIdle),
                hostLifetime,
                cancellationToken).ConfigureAwait(false);
        }

        // The relaunch route builds its switches straight from the options, without going through
        // OwnedTaskConfigurationChoices.
        return await RunElevatedSelfAsync(
            CreateStartInfoForCurrentUser(request),
            cancellationToken).ConfigureAwait(false);
    }

    public PrivilegedExecutionResult ConfigureOwnedTasks(
        OwnedTaskConfigurationChoices choices,
        PrivilegedHostLifetime hostLifetime)
        => ConfigureOwnedTasksAsync(choices, hostLifetime, CancellationToken.None)
            .GetAwaiter()
            .GetResult();

    public Task<PrivilegedExecutionResult> ConfigureOwnedTasksAsync(
        OwnedTaskConfigurationChoices choices,
        PrivilegedHostLifetime hostLifetime,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(choices);
        // Choices with an invalid shape throw before either route runs, so neither the client nor
        // an elevated process ever receives them.
        if (!choices.HasValidShape())
        {
            throw new ArgumentException(
                "The owned-task configuration choices are invalid.",
                nameof(choices));
        }

        if (!Enum.IsDefined(hostLifetime))
        {
            throw new ArgumentOutOfRangeException(nameof(hostLifetime));
        }

        return _privilegedOperations is not null
            ? _privilegedOperations.ConfigureOwnedTasksAsync(
                choices,
                hostLifetime,
                cancellationToken)
            : RunElevatedSelfAsync(
                CreateStartInfoForCurrentUser(choices),
                cancellationToken);
    }

    private static ProcessStartInfo CreateStartInfoForCurrentUser(
        AutomaticUpdateTaskOptions request)
    {
        // The SID, and in CreateStartInfo the local application data folder, are read here before
        // elevation and passed as arguments, so the elevated process receives this user's values.
        // A missing SID or process path throws instead of launching.
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value
            ?? throw new InvalidOperationException(
                "The original interactive user SID is unavailable for task configuration.");
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException(
                "The QuickInstaller executable path is unavailable for task configuration.");

        return CreateStartInfo(executable, request, sid);
    }

    private static ProcessStartInfo CreateStartInfoForCurrentUser(
        OwnedTaskConfigurationChoices choices)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value
            ?? throw new InvalidOperationException(
                "The original interactive user SID is unavailable for task configuration.");
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException(
                "The QuickInstaller executable path is unavailable for task configuration.");

        return CreateStartInfo(executable, choices, sid);
    }

    /// <summary>
    /// Launches the prepared start info and waits for it to exit. A null process throws, and a
    /// Win32Exception with any other code propagates, as does cancellation during the wait.
    /// Cancelling stops only the wait, not the launched process.
    /// </summary>
    private async Task<PrivilegedExecutionResult> RunElevatedSelfAsync(
        ProcessStartInfo startInfo,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var process = _startProcess(startInfo)
                ?? throw new InvalidOperationException(
                    "Task configuration did not start.");
            await process.WaitForExitAsync(cancellationToken)
                .ConfigureAwait(false);

            // Only exit code 0 counts as success; exit code 2, for example, gives Failed carrying
            // 2.
            return process.ExitCode == 0
                ? new PrivilegedExecutionResult(
                    PrivilegedExecutionOutcome.Succeeded,
                    0)
                : new PrivilegedExecutionResult(
                    PrivilegedExecutionOutcome.Failed,
                    process.ExitCode,
                    "Task configuration did not complete.");
        }
        catch (System.ComponentModel.Win32Exception exception)
            when (exception.NativeErrorCode == ErrorCancelled)
        {
            return new PrivilegedExecutionResult(
                PrivilegedExecutionOutcome.Cancelled,
                null,
                "Administrator permission was declined.");
        }
    }

    /// <summary>
    /// Builds the relaunch for the options route. With PreserveReleasedTaskState set it carries
    /// only the three base arguments, so no setting is sent. Otherwise it adds three
    /// enabled/disabled switches and a time switch, and sends no interval or idle switch.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(
        string executable,
        AutomaticUpdateTaskOptions request,
        string sid)
    {
        // UseShellExecute must be true for the "runas" verb to raise the elevation prompt.
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(
                Path.GetFullPath(executable)),
            UseShellExecute = true,
            Verb = "runas",
        };
        startInfo.ArgumentList.Add(ConfigureArgument);
        startInfo.ArgumentList.Add($"--original-user-sid={sid}");
        startInfo.ArgumentList.Add(
            $"--original-user-local-appdata={Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}");
        if (request.PreserveReleasedTaskState)
        {
            return startInfo;
        }

        startInfo.ArgumentList.Add(
            $"--set-scheduled-updates={(request.Enabled ? "enabled" : "disabled")}");
        startInfo.ArgumentList.Add(
            $"--set-installed-automatic-updates={(request.UpdateInstalledApps ? "enabled" : "disabled")}");
        startInfo.ArgumentList.Add(
            $"--set-portable-automatic-updates={(request.UpdatePortableApps ? "enabled" : "disabled")}");
        // Formatted as 24-hour HH:mm with the invariant culture, for example 21:05, whatever the
        // user's locale.
        startInfo.ArgumentList.Add(
            $"--set-scheduled-time={request.StartBoundary.ToString("HH:mm", CultureInfo.InvariantCulture)}");

        return startInfo;
    }

    internal static ProcessStartInfo CreateStartInfo(
        string executable,
        OwnedTaskConfigurationChoices choices,
        string sid)
    {
        ArgumentNullException.ThrowIfNull(choices);
        // Repeats the shape check, so the rule also holds when this internal method is called
        // directly.
        if (!choices.HasValidShape())
        {
            throw new ArgumentException(
                "The owned-task configuration choices are invalid.",
                nameof(choices));
        }

        var startInfo = CreateBaseStartInfo(executable, sid);
        AddDesiredState(
            startInfo,
            "--set-autostart=",
            choices.AutoStart);
        AddDesiredState(
            startInfo,
            "--set-scheduled-updates=",
            choices.DailyUpdates);
        // The detail switches are sent only with an explicit Enabled or Disabled; Preserve and
        // Absent send at most the state switch. For example, StartMinuteOfDay 210 becomes "03:30".
        if (choices.DailyUpdates is OwnedTaskDesiredState.Enabled or OwnedTaskDesiredState.Disabled)
        {
            startInfo.ArgumentList.Add(
                $"--set-installed-automatic-updates={(choices.UpdateInstalledApps ? "enabled" : "disabled")}");
            startInfo.ArgumentList.Add(
                $"--set-portable-automatic-updates={(choices.UpdatePortableApps ? "enabled" : "disabled")}");
            startInfo.ArgumentList.Add(
                $"--set-scheduled-interval-days={choices.IntervalDays.ToString(CultureInfo.InvariantCulture)}");
            startInfo.ArgumentList.Add(
                $"--set-scheduled-time={TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(choices.StartMinuteOfDay)).ToString("HH:mm", CultureInfo.InvariantCulture)}");
            startInfo.ArgumentList.Add(
                $"--set-scheduled-only-when-idle={(choices.OnlyWhenIdle ? "enabled" : "disabled")}");
        }

        return startInfo;
    }

    private static ProcessStartInfo CreateBaseStartInfo(
        string executable,
        string sid)
    {
        // A null, empty or whitespace executable or SID throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        ArgumentException.ThrowIfNullOrWhiteSpace(sid);

        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(
                Path.GetFullPath(executable)),
            UseShellExecute = true,
            Verb = "runas",
        };
        startInfo.ArgumentList.Add(ConfigureArgument);
        startInfo.ArgumentList.Add($"--original-user-sid={sid}");
        startInfo.ArgumentList.Add(
            $"--original-user-local-appdata={Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}");
        return startInfo;
    }

    private static void AddDesiredState(
        ProcessStartInfo start,
        string prefix,
        OwnedTaskDesiredState desiredState)
    {
        // Preserve maps to null and adds no switch, which leaves that task's current state alone;
        // a value outside the four members throws.
        var value = desiredState switch
        {
            OwnedTaskDesiredState.Preserve => null,
            OwnedTaskDesiredState.Absent => "absent",
            OwnedTaskDesiredState.Disabled => "disabled",
            OwnedTaskDesiredState.Enabled => "enabled",
            _ => throw new ArgumentOutOfRangeException(nameof(desiredState)),
        };
        if (value is not null)
        {
            start.ArgumentList.Add($"{prefix}{value}");
        }
    }
}
