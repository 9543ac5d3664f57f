/*
 * Records a failure that escaped application exit cleanup along one of three paths. Internal
 * cancellation is logged at Debug and dropped. A local environment failure chain is logged as a
 * warning and queued only when the classifier allows it. Any other failure is traced, logged as
 * critical and queued. Both non-cancellation paths share one FailureContext, whose ownership,
 * expectation and outcome code all follow the same local-environment test. A null logger only
 * skips logging; queueing still happens.
 */
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using System.Threading;

namespace FENDANIA.App.UI.Services;

public static class ApplicationExitFailureReporter
{
    public static void Report(
        Exception exception,
        Microsoft.Extensions.Logging.ILogger? logger,
        IFailureReporter failureReporter)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(failureReporter);

        // The && binds tighter than ||, so an OperationCanceledException counts as internal
        // cancellation only when its own token was cancelled; one created with
        // CancellationToken.None falls through and is reported as a failure.
        if (exception is ThreadAbortException ||
            exception is OperationCanceledException operationCanceled &&
            operationCanceled.CancellationToken.IsCancellationRequested)
        {
            logger?.TryLogOccurrence(
                FailureOccurrence.For(exception),
                Microsoft.Extensions.Logging.LogLevel.Debug,
                QuickInstallerEventIds.InternalCancellation,
                exception,
                "Application exit cleanup was cancelled internally.");
            return;
        }

        var occurrence = FailureOccurrence.For(exception);
        var isLocalEnvironment = LocalEnvironmentFailure.IsChain(exception);
        var expectation = isLocalEnvironment
            ? FailureExpectation.ExpectedExternalOutcome
            : FailureExpectation.UnexpectedProductFailure;
        // The record is built with CancellationOrigin.Internal and no token, then copied by the
        // with expression so that Operation carries the Main/ApplicationExit/Cleanup identifiers.
        var context = new FailureContext(
                occurrence,
                exception,
                isLocalEnvironment ? FailureOwnership.ExternalDependency : FailureOwnership.QuickInstallerProduct,
                CancellationOrigin.Internal,
                false,
                expectation,
                CancellationToken.None) with
        {
            Operation = new FailureOperationContext(
                 "Main",
                 "ApplicationExit",
                 "Cleanup",
                 "Failed",
                 false,
                 isLocalEnvironment
                    ? FailureOperationOutcomeCode.ExpectedExternalOutcome
                        : FailureOperationOutcomeCode.UnexpectedProductFailure)
        };

        if (isLocalEnvironment)
        {
            using (logger?.BeginScope(DiagnosticLogScope.Owned(context)))
            {
                logger?.TryLogOccurrence(
                    occurrence,
                    Microsoft.Extensions.Logging.LogLevel.Warning,
                    QuickInstallerEventIds.ApplicationExitFailure,
                    exception,
                    "Application exit cleanup hit a local environment failure.");
            }

            // Unlike the product-failure path, an expected external outcome is queued only when
            // classification marks it as diagnostic-eligible.
            var localClassification = FailureClassifier.Classify(context);
            if (localClassification.IsDiagnosticEligible)
            {
                failureReporter.TryQueue(context);
            }
            return;
        }

        // Exit cleanup is critical process-lifetime machinery. The failure is traced and logged
        // locally, and the failure reporter is always asked to queue a diagnostic.
        try
        {
            System.Diagnostics.Trace.TraceError(exception.ToString());
            using (logger?.BeginScope(DiagnosticLogScope.Owned(context)))
            {
                logger?.TryLogOccurrence(
                    occurrence,
                    Microsoft.Extensions.Logging.LogLevel.Critical,
                    QuickInstallerEventIds.ApplicationExitFailure,
                    exception,
                    "Application exit cleanup failed; the diagnostic was queued when consent permits.");
            }
        }
        finally
        {
            // Placed in finally so that a throwing trace listener or logger cannot stop the queue
            // request.
            failureReporter.TryQueue(context);
        }
    }
}
