/*
 * Classifies failures from background work that no modal foreground operation owns.
 * BackgroundFailureProvenance derives an ownership and expectation pair by scanning an exception
 * for environmental types. BackgroundExceptionReportPolicy.Decide requires that pair to be stated
 * explicitly and builds a background maintenance FailureContext. It classifies the context with
 * FailureClassifier and then stamps the outcome code that matches the classification. The
 * resulting decision exposes whether a diagnostic report is due and which log scope, if any, to
 * use.
 */
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Services
{
    /// <summary>
    /// Fire-and-forget work crosses a different ownership boundary from a modal foreground operation.
    /// Expected service/network terminal failures are returned results, not unhandled QI faults.
    /// </summary>
    internal static class BackgroundFailureProvenance
    {
        /// <summary>
        /// If any environmental exception is found, the failure is treated as an expected external
        /// outcome; otherwise it counts as an unexpected product failure. For example, an
        /// InvalidOperationException wrapping an HttpRequestException is classed as external.
        /// </summary>
        public static BackgroundFailureBoundaryPolicy ForProductPhase(Exception exception)
        {
            ArgumentNullException.ThrowIfNull(exception);

            return ContainsEnvironmentalInput(exception)
                ? new BackgroundFailureBoundaryPolicy(
                    FailureOwnership.ExternalDependency,
                    FailureExpectation.ExpectedExternalOutcome)
                : new BackgroundFailureBoundaryPolicy(
                    FailureOwnership.QuickInstallerProduct,
                    FailureExpectation.UnexpectedProductFailure);
        }

        private static bool ContainsEnvironmentalInput(Exception exception)
        {
            if (exception is AggregateException aggregate)
            {
                // Flatten unwraps nested aggregates, and each inner exception is checked
                // recursively, including its own InnerException chain. One environmental inner
                // exception is enough to return true.
                return aggregate.Flatten().InnerExceptions.Any(ContainsEnvironmentalInput);
            }

            // Walks from the outer exception inward, so a non-environmental wrapper around, say,
            // an IOException still counts as environmental.
            for (Exception? current = exception; current is not null; current = current.InnerException)
            {
                if (current is IOException
                    or UnauthorizedAccessException
                    or System.Security.SecurityException
                    or System.ComponentModel.Win32Exception
                    or System.Runtime.InteropServices.COMException
                    or System.Net.Http.HttpRequestException
                    or System.Net.WebException
                    or TimeoutException
                    or FENDANIA.App.Web.RequestTimeoutException)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Decides whether a background occurrence is eligible for technical halt reporting and whether
    /// fixed-scope log remediation should be enabled. It deliberately emits no UI and owns no UI lifetime.
    /// </summary>
    internal readonly record struct BackgroundExceptionReportDecision(
        FailureOccurrence Occurrence,
        FailureDecision Failure,
        FailureContext Context)
    {
        /// <summary>
        /// The context is exposed for reporting only when the classifier marked the failure
        /// diagnostic-eligible; otherwise this is null.
        /// </summary>
        public FailureContext? Report => Failure.IsDiagnosticEligible ? Context : null;

        /// <summary>
        /// The conditional operator binds looser than ||, so the whole disjunction is the
        /// condition. A log scope exists when the failure is reportable, when it is classified as
        /// an unexpected product failure or an unrecoverable unsafe state, or when it is an
        /// expected external outcome that is a transport failure without an HTTP response.
        /// </summary>
        public DiagnosticLogScope? LogScope =>
            Report is not null
            || Failure.Classification is FailureClassification.UnexpectedProductFailure
                or FailureClassification.UnrecoverableUnsafeState
            || (Context.Expectation == FailureExpectation.ExpectedExternalOutcome
                && FailureClassifier.IsTransportFailureWithoutHttpResponse(Context.Exception))
                ? DiagnosticLogScope.Owned(Context)
                : null;
    }

    internal static class BackgroundExceptionReportPolicy
    {
        public static BackgroundExceptionReportDecision Decide(
            Exception exception,
            string context,
            CancellationOrigin cancellationOrigin,
            FailureOwnership ownership,
            FailureExpectation expectation,
            CancellationToken owningToken)
        {
            ArgumentNullException.ThrowIfNull(exception);
            ArgumentException.ThrowIfNullOrWhiteSpace(context);
            // Unknown ownership and Infer expectation are both rejected, so every background
            // caller has to classify the failure itself rather than defer the choice.
            if (ownership == FailureOwnership.Unknown)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(ownership),
                    ownership,
                    "A background owning boundary must explicitly classify failure ownership.");
            }
            if (expectation == FailureExpectation.Infer)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(expectation),
                    expectation,
                    "A background owning boundary must explicitly classify failure expectation.");
            }

            FailureOccurrence occurrence = FailureOccurrence.For(exception);
            // CancellationRequested records the owning token's state at the moment of the call and
            // does not change later.
            var operation = new FailureOperationContext(
                ActiveView: "Background",
                Kind: "Maintenance",
                Phase: context,
                Outcome: "Failed",
                CancellationRequested: owningToken.IsCancellationRequested);
            var failureContext = new FailureContext(
                occurrence,
                exception,
                ownership,
                cancellationOrigin,
                IsForeground: false,
                expectation,
                owningToken) with
            {
                Operation = operation,
            };
            // Classification runs first because the outcome code depends on its result. The
            // returned context therefore differs from the one that was classified only in
            // Operation.OutcomeCode.
            FailureDecision failure = FailureClassifier.Classify(failureContext);
            failureContext = failureContext with
            {
                Operation = operation with
                {
                    OutcomeCode = MapOutcomeCode(failure.Classification),
                },
            };

            return new BackgroundExceptionReportDecision(occurrence, failure, failureContext);
        }

        /// <summary>
        /// Each classification maps to the outcome code of the same name. Any other value throws,
        /// so a new classification added without a case here makes Decide throw.
        /// </summary>
        private static FailureOperationOutcomeCode MapOutcomeCode(FailureClassification classification) =>
            classification switch
            {
                FailureClassification.UnexpectedProductFailure => FailureOperationOutcomeCode.UnexpectedProductFailure,
                FailureClassification.UnrecoverableUnsafeState => FailureOperationOutcomeCode.UnrecoverableUnsafeState,
                FailureClassification.ExpectedExternalOutcome => FailureOperationOutcomeCode.ExpectedExternalOutcome,
                FailureClassification.UserRequestedCancellation => FailureOperationOutcomeCode.UserRequestedCancellation,
                FailureClassification.InternalCancellation => FailureOperationOutcomeCode.InternalCancellation,
                _ => throw new ArgumentOutOfRangeException(nameof(classification)),
            };
    }

    /// <summary>
    /// Holds the ownership and expectation pair that ForProductPhase returns.
    /// </summary>
    internal readonly record struct BackgroundFailureBoundaryPolicy(
        FailureOwnership Ownership,
        FailureExpectation Expectation);
}
