namespace FENDANIA.App.UI.Diagnostics;

using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

/// <summary>
/// Local canonical authority that turns one failure context into its classification, local log
/// level, presentation and diagnostic eligibility.
/// </summary>
public static class FailureClassifier
{
    /// <summary>
    /// Only unexpected product failures and unrecoverable unsafe states are diagnostic eligible, and
    /// only while no suppression reason is set; only foreground failures that are not cancellations
    /// are presented.
    /// </summary>
    public static FailureDecision Classify(FailureContext failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var classification = ClassifyOutcome(failure);
        var reportable = failure.SuppressionReason == FailureSuppressionReason.None;
        return classification switch
        {
            FailureClassification.UserRequestedCancellation => new(classification, LogLevel.Information, false, false),
            FailureClassification.InternalCancellation => new(classification, LogLevel.Debug, false, false),
            FailureClassification.ExpectedExternalOutcome => new(classification, LogLevel.Warning, failure.IsForeground, false),
            FailureClassification.UnexpectedProductFailure => new(classification, LogLevel.Error, failure.IsForeground, reportable),
            _ => new(classification, LogLevel.Critical, failure.IsForeground, reportable),
        };
    }

    /// <summary>
    /// True when the chain holds a transport fault that never got an HTTP response (no status
    /// code); an aggregate requires every leaf to be one.
    /// </summary>
    public static bool IsTransportFailureWithoutHttpResponse(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (exception is AggregateException aggregate)
        {
            var leaves = aggregate.Flatten().InnerExceptions;
            return leaves.Count > 0 && leaves.All(IsTransportFailureWithoutHttpResponse);
        }

        return exception switch
        {
            HttpRequestException http => http.StatusCode is null,
            WebException web => web.Response is null,
            SocketException => true,
            // HttpClient reports its own timeout as a cancellation wrapping a TimeoutException.
            TaskCanceledException { InnerException: TimeoutException } => true,
            _ => exception.InnerException is not null && IsTransportFailureWithoutHttpResponse(exception.InnerException),
        };
    }

    private static FailureClassification ClassifyOutcome(FailureContext failure)
    {
        // A cancellation of the owning token wins over any declared expectation.
        switch (ClassifyCancellation(failure))
        {
            case CancellationClassification.UserRequested:
                return FailureClassification.UserRequestedCancellation;
            case CancellationClassification.Internal:
                return FailureClassification.InternalCancellation;
        }

        switch (failure.Expectation)
        {
            case FailureExpectation.ExpectedExternalOutcome:
                return FailureClassification.ExpectedExternalOutcome;
            case FailureExpectation.UnexpectedProductFailure:
                return FailureClassification.UnexpectedProductFailure;
            case FailureExpectation.UnrecoverableUnsafeState:
                return FailureClassification.UnrecoverableUnsafeState;
        }

        // Infer: an external owner never implicates the product; a transport fault implicates the
        // remote service only while Windows reports Internet connectivity; a local-environment
        // chain is external; anything else is a product failure.
        if (failure.Ownership is FailureOwnership.ExternalDependency or FailureOwnership.DocumentedInstallerOutcome)
        {
            return FailureClassification.ExpectedExternalOutcome;
        }

        if (IsTransportFailureWithoutHttpResponse(failure.Exception))
        {
            return failure.ConnectivityState == NetworkConnectivityState.Internet
                ? FailureClassification.UnexpectedProductFailure
                : FailureClassification.ExpectedExternalOutcome;
        }

        return LocalEnvironmentFailure.IsChain(failure.Exception)
            ? FailureClassification.ExpectedExternalOutcome
            : FailureClassification.UnexpectedProductFailure;
    }

    private static CancellationClassification ClassifyCancellation(FailureContext failure)
    {
        if (!CancellationClassifier.RepresentsCancellation(failure.Exception, failure.OwningToken))
        {
            return CancellationClassification.NotCancellation;
        }

        return failure.CancellationOrigin == CancellationOrigin.User
            ? CancellationClassification.UserRequested
            : CancellationClassification.Internal;
    }
}
