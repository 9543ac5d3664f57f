namespace FENDANIA.App.UI.Diagnostics;

/// <summary>Tells a cancellation of the owning token apart from a failure.</summary>
public static class CancellationClassifier
{
    /// <summary>
    /// True only when the token has been cancelled and the exception is a cancellation; an aggregate
    /// requires every leaf to be one. A cancellation exception under an uncancelled token (an HTTP
    /// timeout, say) is a failure.
    /// </summary>
    public static bool RepresentsCancellation(Exception exception, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return cancellationToken.IsCancellationRequested && IsCancellation(exception);
    }

    private static bool IsCancellation(Exception exception)
    {
        if (exception is AggregateException aggregate)
        {
            var leaves = aggregate.Flatten().InnerExceptions;
            return leaves.Count > 0 && leaves.All(IsCancellation);
        }

        return exception is OperationCanceledException;
    }
}
