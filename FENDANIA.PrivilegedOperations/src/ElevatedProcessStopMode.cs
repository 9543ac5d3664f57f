/*
 * Whether an elevated process is stopped gracefully (zero) or forcefully (one).
 */
namespace FENDANIA.PrivilegedOperations;

public enum ElevatedProcessStopMode
{
    Graceful = 0,
    Forceful = 1,
}
