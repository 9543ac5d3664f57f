/*
 * Logs errors raised while reconciling the cached application list, but returns silently for
 * cancellations; a null logger or exception throws.
 */
using System;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.ViewModels;

internal static class CachedSourceReconciliationLogPolicy
{
    public static void Record(ILogger logger, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(exception);

        if (exception is OperationCanceledException)
        {
            return;
        }

        logger.LogError(exception, "Error occurred while reconciling the cached application list.");
    }
}
