namespace FENDANIA.PrivilegedOperations;

/// <summary>
/// Outcome of an elevated stop request; zero means the process was stopped.
/// </summary>
public enum ElevatedProcessStopDisposition
{
    Stopped = 0,
    AlreadyExited = 1,
    StillRunning = 2,
    Refused = 3,
}
