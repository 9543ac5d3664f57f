/*
 * Describes how one stage of an app batch ended and how the whole batch ended, as immutable
 * records built through named factories. AppBatchStageResult separates success, plain failure,
 * failure that also requests Internal cancellation, user cancellation, and a row-level
 * cancellation that skipped rows share. AppBatchTerminalResult pairs a final state with the stage
 * where it was reached. Where a failure is present and no FailureOccurrence is passed in, one is
 * derived from the exception.
 */
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Operations;

internal sealed record AppBatchStageResult
{
    /// <summary>
    /// Shared success instance with no failure, Infer expectation and no cancellation request,
    /// reused instead of allocating a new result each time.
    /// </summary>
    public static AppBatchStageResult Completed { get; } = new(
        failure: null,
        failureExpectation: FailureExpectation.Infer,
        failureOccurrence: null,
        requestedCancellation: ForegroundOperationCancellationKind.None,
        isRowCancellation: false);

    /// <summary>
    /// Private, so every instance comes from a factory that pairs the exception with a matching
    /// expectation and cancellation kind.
    /// </summary>
    private AppBatchStageResult(
        Exception? failure,
        FailureExpectation failureExpectation,
        FailureOccurrence? failureOccurrence,
        ForegroundOperationCancellationKind requestedCancellation,
        bool isRowCancellation = false)
    {
        Failure = failure;
        FailureExpectation = failureExpectation;
        // An occurrence is kept only when there is a failure; a supplied occurrence wins,
        // otherwise one is derived from the exception, which is why Completed ends up with none.
        FailureOccurrence = failure is null
            ? null
            : failureOccurrence ?? FailureOccurrence.For(failure);
        RequestedCancellation = requestedCancellation;
        IsRowCancellation = isRowCancellation;
    }

    public Exception? Failure { get; }
    public FailureExpectation FailureExpectation { get; }
    public FailureOccurrence? FailureOccurrence { get; }
    public ForegroundOperationCancellationKind RequestedCancellation { get; }
    public bool IsRowCancellation { get; }

    public static AppBatchStageResult Failed(
        Exception failure,
        FailureExpectation failureExpectation,
        FailureOccurrence? failureOccurrence = null)
    {
        ArgumentNullException.ThrowIfNull(failure);

        return new AppBatchStageResult(
            failure,
            failureExpectation,
            failureOccurrence,
            ForegroundOperationCancellationKind.None);
    }

    /// <summary>
    /// Same as Failed, except the result also requests Internal cancellation alongside the failure.
    /// </summary>
    public static AppBatchStageResult FailedAndCancelBatch(
        Exception failure,
        FailureExpectation failureExpectation,
        FailureOccurrence? failureOccurrence = null)
    {
        ArgumentNullException.ThrowIfNull(failure);

        return new AppBatchStageResult(
            failure,
            failureExpectation,
            failureOccurrence,
            ForegroundOperationCancellationKind.Internal);
    }

    /// <summary>
    /// Classes the exception as an expected external outcome and requests User cancellation; no
    /// occurrence can be passed, so one is always derived from the exception.
    /// </summary>
    public static AppBatchStageResult UserCancelled(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        return new AppBatchStageResult(
            failure,
            FailureExpectation.ExpectedExternalOutcome,
            null,
            ForegroundOperationCancellationKind.User);
    }

    /// <summary>
    /// Skipped rows produce exactly the same result as installer cancellations, so consumers cannot
    /// tell the two apart from the result alone.
    /// </summary>
    public static AppBatchStageResult RowSkipped(Exception reason)
    {
        return InstallerCancelled(reason);
    }

    /// <summary>
    /// Marks only the row as cancelled: the cancellation kind stays None, so no batch cancellation
    /// is requested, and the failure counts as an expected external outcome.
    /// </summary>
    public static AppBatchStageResult InstallerCancelled(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        return new AppBatchStageResult(
            failure,
            FailureExpectation.ExpectedExternalOutcome,
            null,
            ForegroundOperationCancellationKind.None,
            isRowCancellation: true);
    }
}

/// <summary>
/// Final outcome of the batch; RequestedCancellation defaults to None when the record is
/// constructed directly.
/// </summary>
internal sealed record AppBatchTerminalResult(
    AppBatchTerminalState State,
    AppBatchStage Stage,
    Exception? Failure,
    FailureExpectation FailureExpectation,
    FailureOccurrence? FailureOccurrence,
    ForegroundOperationCancellationKind RequestedCancellation =
        ForegroundOperationCancellationKind.None)
{
    public static AppBatchTerminalResult Completed(AppBatchStage stage)
    {
        return new AppBatchTerminalResult(
            AppBatchTerminalState.Completed,
            stage,
            null,
            FailureExpectation.Infer,
            null,
            ForegroundOperationCancellationKind.None);
    }

    /// <summary>
    /// When no occurrence is supplied, it falls back to one derived from the failure.
    /// </summary>
    public static AppBatchTerminalResult Failed(
        AppBatchStage stage,
        Exception failure,
        FailureExpectation expectation,
        FailureOccurrence? occurrence = null)
    {
        return new AppBatchTerminalResult(
            AppBatchTerminalState.Failed,
            stage,
            failure,
            expectation,
            occurrence ?? FailureOccurrence.For(failure),
            ForegroundOperationCancellationKind.None);
    }

    /// <summary>
    /// Expectation is fixed to Infer and the occurrence is always derived from the failure;
    /// requestedCancellation records which cancellation kind, if any, was asked for.
    /// </summary>
    public static AppBatchTerminalResult Cancelled(
        AppBatchStage stage,
        Exception failure,
        ForegroundOperationCancellationKind requestedCancellation =
            ForegroundOperationCancellationKind.None)
    {
        return new AppBatchTerminalResult(
            AppBatchTerminalState.Cancelled,
            stage,
            failure,
            FailureExpectation.Infer,
            FENDANIA.App.UI.Diagnostics.FailureOccurrence.For(failure),
            requestedCancellation);
    }
}
