/*
 * Immutable records hold what is known about a failure: the exception, its occurrence, who owns
 * it, where cancellation came from and whether it surfaced in the foreground. Optional operation,
 * package, suppression and connectivity details are added through init-only properties, and
 * QuickInstaller builds the common case with fixed ownership.
 */
using System;
using System.Threading;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// OutcomeCode falls back to Unspecified when a caller supplies only the five leading values.
/// </summary>
public sealed record FailureOperationContext(
    string ActiveView,
    string Kind,
    string Phase,
    string Outcome,
    bool CancellationRequested,
    FailureOperationOutcomeCode OutcomeCode = FailureOperationOutcomeCode.Unspecified);

public sealed record FailureContext(
    FailureOccurrence Occurrence,
    Exception Exception,
    FailureOwnership Ownership,
    CancellationOrigin CancellationOrigin,
    bool IsForeground,
    FailureExpectation Expectation = FailureExpectation.Infer,
    CancellationToken OwningToken = default)
{
    /// <summary>
    /// Init-only, so callers set it at creation or on a copy made with a with expression.
    /// </summary>
    public FailureOperationContext? Operation { get; init; }
    public FailurePackageContext? Package { get; init; }
    public FailureSuppressionReason SuppressionReason { get; init; }
    public NetworkConnectivityState ConnectivityState { get; init; }

    public static FailureContext QuickInstaller(
        FailureOccurrence occurrence,
        Exception exception,
        bool isForeground,
        FailureExpectation expectation = FailureExpectation.Infer,
        CancellationOrigin cancellationOrigin = CancellationOrigin.Internal,
        CancellationToken owningToken = default)
    {
        // Both references are checked before construction; the defaults give Internal cancellation
        // origin and an empty token, which is equal to CancellationToken.None.
        ArgumentNullException.ThrowIfNull(occurrence);
        ArgumentNullException.ThrowIfNull(exception);
        return new FailureContext(
            occurrence,
            exception,
            FailureOwnership.QuickInstallerProduct,
            cancellationOrigin,
            isForeground,
            expectation,
            owningToken);
    }
}
