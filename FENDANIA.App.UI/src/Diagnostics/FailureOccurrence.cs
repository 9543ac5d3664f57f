namespace FENDANIA.App.UI.Diagnostics;

using System.Runtime.CompilerServices;
using System.Threading;

/// <summary>One unexpected failure occurrence carrying all local-record state without duplicating it at every boundary.</summary>
/// <remarks>Do not construct directly; an occurrence is attached to its base exception as a weak ConditionalWeakTable value so that later boundaries reuse the same occurrence.</remarks>
public sealed class FailureOccurrence
{
    private static readonly ConditionalWeakTable<Exception, FailureOccurrence> ExceptionOccurrences = new();
    private static readonly object ExceptionOccurrencesSync = new();
    private int _localRecordClaimed;
    private int _reportDecisionClaimed;
    private int _presentationClaimed;

    private FailureOccurrence(OccurrenceId id) => Id = id;

    /// <summary>Gets the stable diagnostic correlation identifier for this occurrence.</summary>
    public OccurrenceId Id { get; }

    /// <summary>Starts a single new user-visible failure occurrence.</summary>
    public static FailureOccurrence Start() => new(OccurrenceId.New());

    /// <summary>Starts a single new occurrence and attaches it to the exception's shared carrier.</summary>
    /// <param name="exception">The caught base exception to attach the occurrence to.</param>
    /// <returns>The started failure occurrence value.</returns>
    public static FailureOccurrence Start(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Keying on the base exception lets wrapper exceptions thrown at later boundaries find the
        // same occurrence as the original fault.
        var baseException = exception.GetBaseException();
        var occurrence = Start();
        // The lock keeps the Remove/Add pair and For's GetValue from interleaving, so a concurrent
        // For sees either the old or the new occurrence.
        lock (ExceptionOccurrencesSync)
        {
            // Remove before Add replaces any occurrence already attached, because
            // ConditionalWeakTable.Add throws when the key exists; an explicit Start always begins
            // a fresh correlation id.
            ExceptionOccurrences.Remove(baseException);
            ExceptionOccurrences.Add(baseException, occurrence);
        }

        return occurrence;
    }

    /// <summary>Gets the occurrence already attached to the exception, creating one only for an unclaimed carrier.</summary>
    /// <param name="exception">The caught exception to retrieve the occurrence from.</param>
    /// <returns>The shared failure occurrence for the exception.</returns>
    /// <remarks>The value callback runs only when no occurrence has been attached yet, so retrieval never overwrites an existing correlation id.</remarks>
    public static FailureOccurrence For(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        lock (ExceptionOccurrencesSync)
        {
            // The table holds the exception weakly, so the occurrence lives only as long as the
            // base exception stays reachable.
            return ExceptionOccurrences.GetValue(exception.GetBaseException(), static _ => Start());
        }
    }

    /// <summary>
    /// Each claim flips its flag from 0 to 1 exactly once, so only the first caller gets true and
    /// the local record is written once per occurrence.
    /// </summary>
    internal bool TryClaimLocalRecord() => Interlocked.CompareExchange(ref _localRecordClaimed, 1, 0) == 0;

    internal bool TryClaimReportDecision() => Interlocked.CompareExchange(ref _reportDecisionClaimed, 1, 0) == 0;

    /// <summary>Atomically claims the single permission to present final disposition feedback for this occurrence.</summary>
    /// <returns><see langword="true"/> when an observed workflow won the claim; <see langword="false"/> when presentation was already owned or consumed.</returns>
    public bool TryClaimPresentation() => Interlocked.CompareExchange(ref _presentationClaimed, 1, 0) == 0;
}
