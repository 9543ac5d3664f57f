/*
 * The three results a privileged handoff continuation can report.
 */
namespace FENDANIA.PrivilegedOperations;

public enum PrivilegedHandoffContinuationOutcome
{
    Adopted,
    TimedOut,
    SourceExited
}
