namespace FENDANIA.App.UI.Diagnostics;

using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>Classifies an exception chain as a local-environment boundary.</summary>
internal static class LocalEnvironmentFailure
{
    /// <summary>Returns true when the exception or one of its inner exceptions is locally attributable; an aggregate requires every leaf to be.</summary>
    public static bool IsChain(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        if (error is AggregateException aggregate)
        {
            // Flatten is intentionally part of the complete-chain classifier;
            // a mixed aggregate may not be summarized by its first leaf.
            var leaves = aggregate.Flatten().InnerExceptions;
            // An aggregate with no leaves is not counted as local, and one non-local leaf makes
            // the whole aggregate non-local.
            return leaves.Count > 0 && leaves.All(IsChain);
        }

        // Outside aggregates a single local link anywhere down the inner chain is enough, e.g. an
        // HttpRequestException wrapped in a generic exception.
        return IsLocal(error) || error.InnerException is not null && IsChain(error.InnerException);
    }

    private static bool IsLocal(Exception error) => error is IOException or UnauthorizedAccessException or SecurityException
        or Win32Exception or COMException or HttpRequestException or WebException or TimeoutException;
}
