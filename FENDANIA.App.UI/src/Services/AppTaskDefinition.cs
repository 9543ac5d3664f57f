/*
 * Holds the settings of a Windows Task Scheduler task, such as its action, idle, battery,
 * principal and trigger options, using the library's run-level, instance-policy and logon-type
 * enums, and gives it value equality. Two definitions are equal when all the fields listed in
 * Equals match, with strings compared ordinally. GetHashCode hashes a subset of those fields, so
 * equal objects always get equal hashes; a field hashed but not compared would break that.
 */
using Microsoft.Win32.TaskScheduler;
using System;

namespace FENDANIA.App.UI.Services
{
    public class AppTaskDefinition : IEquatable<AppTaskDefinition?>
    {
        public string TaskName { get; init; } = null!;

        public bool Enabled { get; set; }

        public string? Description { get; init; }
        public string? Author { get; init; }

        public bool RunAtLogon { get; set; }

        public string? Path { get; init; }

        public TaskRunLevel RunLevel { get; init; }

        public string? WorkingDirectory { get; init; }
        public string? Arguments { get; set; }

        /// <summary>
        /// Unless set, several task instances may run side by side and the principal uses an
        /// interactive token.
        /// </summary>
        public TaskInstancesPolicy MultipleInstances { get; init; } = TaskInstancesPolicy.Parallel;
        public TimeSpan ExecutionTimeLimit { get; init; }
        public bool AllowHardTerminate { get; init; }

        public bool DisallowStartIfOnBatteries { get; init; }

        public TimeSpan IdleDuration { get; set; }

        public TimeSpan WaitTimeout { get; set; }

        public bool RestartOnIdle { get; init; }

        public bool StopOnIdleEnd { get; init; }

        public string? UserId { get; set; }

        public bool RunOnlyIfNetworkAvailable { get; set; }

        public bool RunOnlyIfIdle { get; set; }

        public bool StartWhenAvailable { get; set; }
        public TaskLogonType PrincipalLogonType { get; init; } = TaskLogonType.InteractiveToken;
        public string? PrincipalUserId { get; set; }
        public short? DaysInterval { get; set; }
        public DateTime? StartBoundary { get; set; }
        public bool StopIfGoingOnBatteries { get; init; }
        public bool AllowDemandStart { get; set; }
        public bool TriggerEnabled { get; set; }
        /// <summary>
        /// OwnerSid takes no part in Equals or GetHashCode, so definitions that differ only here
        /// compare equal.
        /// </summary>
        public string? OwnerSid { get; init; }


        public override bool Equals(object? obj)
        {
            // A null or a different type gives null from the cast, which the typed Equals turns
            // into false.
            return Equals(obj as AppTaskDefinition);
        }

        /// <summary>
        /// Settable members such as Enabled, Arguments and UserId feed the hash, so changing one
        /// while the object sits in a HashSet or dictionary key loses it there.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            // StringComparer.Ordinal matches the ordinal string == used in Equals;
            // StopIfGoingOnBatteries is compared but not hashed, which keeps the contract.
            hash.Add(TaskName, StringComparer.Ordinal);
            hash.Add(Enabled);
            hash.Add(Description, StringComparer.Ordinal);
            hash.Add(Author, StringComparer.Ordinal);
            hash.Add(Path, StringComparer.Ordinal);
            hash.Add(WorkingDirectory, StringComparer.Ordinal);
            hash.Add(Arguments, StringComparer.Ordinal);
            hash.Add(RunAtLogon);
            hash.Add(MultipleInstances);
            hash.Add(ExecutionTimeLimit);
            hash.Add(AllowHardTerminate);
            hash.Add(DisallowStartIfOnBatteries);
            hash.Add(RunOnlyIfNetworkAvailable);
            hash.Add(RunOnlyIfIdle);
            hash.Add(StartWhenAvailable);
            hash.Add(IdleDuration);
            hash.Add(WaitTimeout);
            hash.Add(RestartOnIdle);
            hash.Add(StopOnIdleEnd);
            hash.Add(UserId, StringComparer.Ordinal);
            hash.Add(RunLevel);
            hash.Add(PrincipalLogonType);
            hash.Add(PrincipalUserId, StringComparer.Ordinal);
            hash.Add(DaysInterval);
            hash.Add(StartBoundary);
            hash.Add(AllowDemandStart);
            hash.Add(TriggerEnabled);

            return hash.ToHashCode();
        }

        public bool Equals(AppTaskDefinition? other)
        {
            // With other null, each other?.X is null; the lifted comparison of Enabled, a null
            // bool? against a bool, is false, so the whole chain is false. Two null nullable
            // fields such as DaysInterval compare equal.
            return other?.TaskName == TaskName &&
                   other?.Enabled == Enabled &&
                   other?.Description == Description &&
                   other?.Author == Author &&
                   other?.Path == Path &&
                   other?.WorkingDirectory == WorkingDirectory &&
                   other?.Arguments == Arguments &&
                   other?.RunAtLogon == RunAtLogon &&
                   other?.MultipleInstances == MultipleInstances &&
                   other?.ExecutionTimeLimit == ExecutionTimeLimit &&
                   other?.AllowHardTerminate == AllowHardTerminate &&
                   other?.DisallowStartIfOnBatteries == DisallowStartIfOnBatteries &&
                   other?.RunOnlyIfNetworkAvailable == RunOnlyIfNetworkAvailable &&
                   other?.RunOnlyIfIdle == RunOnlyIfIdle &&
                   other?.StartWhenAvailable == StartWhenAvailable &&
                   other?.StopIfGoingOnBatteries == StopIfGoingOnBatteries &&
                   other?.IdleDuration == IdleDuration &&
                   other?.WaitTimeout == WaitTimeout &&
                   other?.RestartOnIdle == RestartOnIdle &&
                   other?.StopOnIdleEnd == StopOnIdleEnd &&
                   other?.UserId == UserId &&
                   other?.RunLevel == RunLevel &&
                   other?.PrincipalLogonType == PrincipalLogonType &&
                   other?.PrincipalUserId == PrincipalUserId &&
                   other?.DaysInterval == DaysInterval &&
                   other?.StartBoundary == StartBoundary &&
                   other?.AllowDemandStart == AllowDemandStart &&
                   other?.TriggerEnabled == TriggerEnabled;
        }
    }
}
