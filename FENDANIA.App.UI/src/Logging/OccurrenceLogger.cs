/*
 * Writes a log entry for a failure occurrence only when its level is enabled and the occurrence's
 * claim succeeds. The entry sits inside a scope that carries the occurrence Id under the
 * OccurrenceId key.
 */
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Logging;

public static class OccurrenceLogger
{
    public const string OccurrenceIdProperty = "OccurrenceId";

    public static bool TryLogOccurrence(
        this ILogger logger,
        FailureOccurrence occurrence,
        LogLevel level,
        EventId eventId,
        Exception? exception,
        string messageTemplate,
        params object?[] arguments)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(occurrence);
        ArgumentNullException.ThrowIfNull(messageTemplate);

        // The level check comes first, so a disabled level never uses up the occurrence's claim;
        // false means nothing was written.
        if (!logger.IsEnabled(level) || !occurrence.TryClaimLocalRecord())
        {
            return false;
        }

        using var scope = logger.BeginScope(new Dictionary<string, object?>
        {
            [OccurrenceIdProperty] = occurrence.Id.ToString()
        });

        logger.Log(level, eventId, exception, messageTemplate, arguments);
        return true;
    }
}
