/*
 * Exit codes for a scheduled update run, numbered from Success as 0 to Busy as 7; reordering the
 * members changes these numbers.
 */
namespace FENDANIA.App.UI.Services;

public enum ScheduledUpdateExitCode
{
    Success,

    PartialFailure,

    InvalidArguments,

    PipelineUnavailable,

    Cancelled,

    UnexpectedFailure,

    IntegrityRejected,

    Busy
}
