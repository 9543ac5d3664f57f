/*
 * Enumerations for privileged host lifetime and for owned scheduled tasks: kind, readback state,
 * outcome, desired state, trigger, run level and write authority.
 */
namespace FENDANIA.PrivilegedOperations;

public enum PrivilegedHostLifetime
{
    Request,
    InteractiveSession,
    Batch
}

public enum OwnedTaskKind
{
    AutoStart,
    DailyUpdates
}

public enum OwnedTaskReadbackState
{
    Absent,
    Owned,
    Unavailable
}

public enum OwnedTaskConfigurationOutcome
{
    Completed,
    Rejected,
    Failed
}

public enum OwnedTaskDesiredState
{
    /// <summary>
    /// Preserve is the first member, so a default or unset OwnedTaskDesiredState means Preserve.
    /// </summary>
    Preserve,
    Absent,
    Disabled,
    Enabled
}

public enum OwnedTaskTriggerKind
{
    Logon,
    Daily
}

public enum OwnedTaskRunLevel
{
    Limited,
    Highest
}

public enum OwnedTaskWriteAuthority
{
    Limited,
    Elevated
}
