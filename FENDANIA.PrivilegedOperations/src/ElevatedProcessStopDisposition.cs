/*
 * Result of stopping an elevated process: terminated, already exited, still running, or skipped.
 */
namespace FENDANIA.PrivilegedOperations;

public enum ElevatedProcessStopDisposition
{
    Terminated = 0,
    AlreadyExited = 1,
    StillRunning = 2,
    Skipped = 3,
}
