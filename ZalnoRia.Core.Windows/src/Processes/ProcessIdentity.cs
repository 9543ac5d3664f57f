/*
 * Enumerations describing the identity and mechanism used to launch a process, what it targets,
 * and how waiting or launching ended.
 */
namespace ZalnoRia.Core.Windows.Processes;

public enum ProcessIdentity
{
    Inherit,
    InteractiveUser,
    Elevated
}

public enum ProcessOutcome
{
    Exited,
    NotFound,
    StartFailed,
    TimedOut,
    Running,
    ElevationDeclined
}

public enum ProcessLaunchTarget
{
    Shell,
    Executable
}

public enum ProcessLaunchMechanism
{
    Plain,
    RunAsVerb,
    ShellUserToken
}
