/*
 * Turns settings failures into classified log entries and diagnostic reports. Observe walks a
 * commit status, derives an ownership and expectation from the origin of the storage error and of
 * each side-effect failure, and passes each one to ObserveCore. ObserveFailure lets callers supply
 * those values directly. ObserveCore builds a failure context, asks FailureClassifier for a
 * decision, and stores the matching outcome code in the context. It then logs inside a scope that
 * carries the context, and queues the context for reporting only when the decision allows it.
 */
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;

namespace FENDANIA.App.UI.Settings;

internal sealed class SettingsCommitFailureBoundary
{
    private readonly ILogger _logger;
    private readonly IFailureReporter _failureReporter;

    public SettingsCommitFailureBoundary(ILogger logger, IFailureReporter failureReporter)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _failureReporter = failureReporter ?? throw new ArgumentNullException(nameof(failureReporter));
    }

    /// <summary>
    /// Storage is observed before effects, so a status with both produces the storage entry first
    /// and then one entry per effect failure, in list order. A status with neither logs nothing.
    /// </summary>
    public void Observe(SettingsCommitStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Only a product-invariant origin marks the storage failure as the product's own and
        // unexpected. Any other origin value, including one GetEffectPolicy would reject, counts
        // as an expected external outcome.
        if (status.StorageError is not null)
        {
            ObserveCommitFailure(
                status.StorageError,
                "Storage",
                status.StorageFailureOrigin == SettingsFailureOrigin.ProductInvariant
                    ? FailureOwnership.QuickInstallerProduct
                    : FailureOwnership.ExternalDependency,
                status.StorageFailureOrigin == SettingsFailureOrigin.ProductInvariant
                    ? FailureExpectation.UnexpectedProductFailure
                    : FailureExpectation.ExpectedExternalOutcome);
        }

        // A null effect-failure list is treated as empty, and each failure's effect identifier, as
        // text, becomes the logged phase.
        foreach (var failure in status.EffectFailures ?? [])
        {
            var (ownership, expectation) = GetEffectPolicy(failure.Origin);
            ObserveCommitFailure(
                failure.Error,
                failure.Effect.ToString(),
                ownership,
                expectation);
        }
    }

    /// <summary>
    /// Unlike the storage branch, an origin outside the two known values throws here instead of
    /// falling back to external.
    /// </summary>
    private static (FailureOwnership Ownership, FailureExpectation Expectation) GetEffectPolicy(
        SettingsFailureOrigin origin) => origin switch
        {
            SettingsFailureOrigin.ProductInvariant => (
                FailureOwnership.QuickInstallerProduct,
                FailureExpectation.UnexpectedProductFailure),
            SettingsFailureOrigin.ExpectedEnvironment => (
                FailureOwnership.ExternalDependency,
                FailureExpectation.ExpectedExternalOutcome),
            _ => throw new ArgumentOutOfRangeException(nameof(origin))
        };

    /// <summary>
    /// For settings failures outside a commit, the caller fixes the local log level, which takes
    /// the place of the classifier's suggested level.
    /// </summary>
    public void ObserveFailure(
        Exception exception,
        string operation,
        string phase,
        LogLevel localLogLevel,
        FailureOwnership ownership,
        FailureExpectation expectation,
        string messageTemplate,
        params object[] arguments)
        => ObserveCore(
            exception,
            operation,
            phase,
            localLogLevel,
            ownership,
            expectation,
            messageTemplate,
            arguments);

    /// <summary>
    /// Commit failures use the operation "Commit" and no forced log level, so the classifier's
    /// level applies. The phase serves as both the context phase and the sole template argument.
    /// </summary>
    private void ObserveCommitFailure(
        Exception exception,
        string phase,
        FailureOwnership ownership,
        FailureExpectation expectation)
        => ObserveCore(
            exception,
            "Commit",
            phase,
            null,
            ownership,
            expectation,
            "Settings commit failed. Phase={Phase}.",
            phase);

    private void ObserveCore(
        Exception exception,
        string operation,
        string phase,
        LogLevel? localLogLevel,
        FailureOwnership ownership,
        FailureExpectation expectation,
        string messageTemplate,
        params object[] arguments)
    {
        // All validation runs before anything is logged or queued, so an invalid call throws
        // without leaving a partial record.
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentException.ThrowIfNullOrWhiteSpace(phase);
        ArgumentException.ThrowIfNullOrWhiteSpace(messageTemplate);

        // Rejecting Unknown ownership and Infer expectation means the classifier only ever gets
        // explicit classifications from this boundary.
        if (ownership == FailureOwnership.Unknown)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ownership),
                ownership,
                "A settings owning boundary must explicitly classify failure ownership.");
        }

        if (expectation == FailureExpectation.Infer)
        {
            throw new ArgumentOutOfRangeException(
                nameof(expectation),
                expectation,
                "A settings owning boundary must explicitly classify failure expectation.");
        }

        // The operation starts with status "Failed" and has no outcome code until after
        // classification.
        var occurrence = FailureOccurrence.For(exception);
        var baseContext = new FailureContext(
            occurrence,
            exception,
            ownership,
            CancellationOrigin.Internal,
            true,
            expectation)
        {
            Operation = new FailureOperationContext(
                "Settings",
                operation,
                phase,
                "Failed",
                false)
        };

        var decision = FailureClassifier.Classify(baseContext);
        // The with-expressions build a new context that replaces the base one. Each classification
        // maps to the outcome code of the same name, and any other value throws before logging
        // happens.
        baseContext = baseContext with
        {
            Operation = baseContext.Operation with
            {
                OutcomeCode = decision.Classification switch
                {
                    FailureClassification.UnexpectedProductFailure =>
                        FailureOperationOutcomeCode.UnexpectedProductFailure,
                    FailureClassification.UnrecoverableUnsafeState =>
                        FailureOperationOutcomeCode.UnrecoverableUnsafeState,
                    FailureClassification.ExpectedExternalOutcome =>
                        FailureOperationOutcomeCode.ExpectedExternalOutcome,
                    FailureClassification.UserRequestedCancellation =>
                        FailureOperationOutcomeCode.UserRequestedCancellation,
                    FailureClassification.InternalCancellation =>
                        FailureOperationOutcomeCode.InternalCancellation,
                    _ => throw new InvalidOperationException(
                        "The failure classifier returned an unsupported classification.")
                }
            }
        };

        // Only the entry written inside this scope carries the classified context.
        using (_logger.BeginScope(DiagnosticLogScope.Owned(baseContext)))
        {
            // The classification is appended as the last argument to fill the placeholder added to
            // the template. For example, a storage commit failure logs the arguments "Storage" and
            // then its classification.
            _logger.TryLogOccurrence(
                occurrence,
                localLogLevel ?? decision.LocalLogLevel,
                QuickInstallerEventIds.SettingsFailure,
                exception,
                messageTemplate + " FailureClassification={FailureClassification}.",
                arguments.Concat([decision.Classification]).ToArray());
        }

        // Every failure is logged, but only diagnostic-eligible decisions are queued to the
        // reporter.
        if (decision.IsDiagnosticEligible)
        {
            _failureReporter.TryQueue(baseContext);
        }
    }
}
