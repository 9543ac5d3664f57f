/*
 * Validates and holds one item's outcome, allowing failure details only on a Failed item. The
 * constructor rejects blank ids and undefined enum values, and it throws if a non-Failed outcome
 * carries an occurrence, an exception, a non-Infer expectation or a package. For a Failed item
 * with an exception but no occurrence, it derives the occurrence from the exception. The batch
 * result record pairs an overall outcome and counts with the ordered item list.
 */
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// Non-mutating UI-local result for one item in an accepted foreground batch.
/// </summary>
public sealed record ForegroundOperationItemResult
{
    /// <param name="failureExpectation">User-meaningful failure context, defaulting to service inference.</param>
    public ForegroundOperationItemResult(
        string itemId,
        ForegroundOperationItemOutcome outcome,
        FailureOccurrence? failureOccurrence = null,
        Exception? exception = null,
        FailureExpectation failureExpectation = FailureExpectation.Infer,
        FailurePackageContext? package = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        // This catches integer values cast to the enum that the type system would otherwise
        // accept.
        if (!Enum.IsDefined(outcome)) {
            throw new ArgumentOutOfRangeException(nameof(outcome));
        }
        if (!Enum.IsDefined(failureExpectation)) {
            throw new ArgumentOutOfRangeException(nameof(failureExpectation));
        }
        // Infer counts as "no expectation", so a non-failed item must keep the default.
        if (outcome != ForegroundOperationItemOutcome.Failed
            && (failureOccurrence is not null || exception is not null
                || failureExpectation != FailureExpectation.Infer || package is not null)) {
            throw new ArgumentException(
                "Only a failed item result can carry failure metadata.",
                nameof(outcome));
        }
        ItemId = itemId;
        Outcome = outcome;
        // A Failed item without an exception keeps the occurrence passed in, which may be null.
        FailureOccurrence = outcome == ForegroundOperationItemOutcome.Failed && exception is not null
            ? failureOccurrence ?? FailureOccurrence.For(exception)
            : failureOccurrence;
        Exception = exception;
        FailureExpectation = failureExpectation;
        Package = package;
    }

    public string ItemId { get; }

    public ForegroundOperationItemOutcome Outcome { get; }

    public FailureOccurrence? FailureOccurrence { get; }

    public Exception? Exception { get; }

    public FailureExpectation FailureExpectation { get; }

    public FailurePackageContext? Package { get; }
}

/// <summary>
/// Immutable terminal result for an accepted foreground operation batch.
/// </summary>
public sealed record ForegroundOperationBatchResult(
    ForegroundOperationOutcome Outcome,
    ForegroundOperationCounts Counts,
    IReadOnlyList<ForegroundOperationItemResult> Items);
