namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// The durable steps of a consent revocation and the notification of its observers, shared by the
/// diagnostic and the usage-analytics consent coordinators.
/// </summary>
internal static class ConsentRevocation
{
    /// <summary>
    /// Records a revocation whose Declined state is already in memory. Each step's failure is kept
    /// separately so the observer notification and the remaining durable step still run before
    /// anything is thrown. <paramref name="consentName"/> names the consent in the messages.
    /// </summary>
    public static void Persist(Action markRevoked, Action save, Action clearMarker, Func<Exception?> publishChange, string consentName)
    {
        Exception? revocationFailure = null;
        Exception? persistenceFailure = null;
        Exception? revocationClearFailure = null;
        var revocationMarkerPersisted = false;

        try
        {
            // The marker is written before the settings save so a crash between the two still
            // leaves a durable record of the revocation.
            markRevoked();
            revocationMarkerPersisted = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            revocationFailure = ex;
        }

        try
        {
            save();
            // The marker is cleared only when it was written and the save succeeded; if clearing
            // fails, the stale marker only re-applies Declined on the next start.
            if (revocationMarkerPersisted)
            {
                try
                {
                    clearMarker();
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException)
                {
                    revocationClearFailure = ex;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            persistenceFailure = ex;
        }

        var observerFailure = publishChange();
        // Neither the settings file nor the revocation marker records the revocation.
        if (persistenceFailure is not null && !revocationMarkerPersisted)
        {
            throw new AggregateException(
                $"Neither {consentName} consent revocation record could be persisted.",
                new[] { revocationFailure, persistenceFailure, observerFailure }
                    .OfType<Exception>());
        }

        if (persistenceFailure is not null
            || revocationClearFailure is not null
            || observerFailure is not null)
        {
            // The retained marker or the durable Declined settings file keeps the revocation.
            throw new AggregateException(
                $"{char.ToUpperInvariant(consentName[0])}{consentName[1..]} consent was revoked, but persistence or observer work failed.",
                new[] { persistenceFailure, revocationClearFailure, observerFailure }
                    .OfType<Exception>());
        }
    }

    /// <summary>
    /// Calls the handlers one by one so a throwing observer cannot stop the rest from being
    /// notified. One failure is returned as is; two or more are wrapped in a single
    /// AggregateException.
    /// </summary>
    public static Exception? PublishChange<TArgs>(EventHandler<TArgs>? changed, object sender, TArgs args, string consentName)
    {
        var handlers = changed?.GetInvocationList();
        if (handlers is null)
        {
            return null;
        }

        List<Exception>? observerFailures = null;
        foreach (var handler in handlers)
        {
            if (handler is not EventHandler<TArgs> observer)
            {
                continue;
            }

            try
            {
                observer(sender, args);
            }
            catch (Exception ex)
            {
                (observerFailures ??= []).Add(ex);
            }
        }

        return observerFailures is null
            ? null
            : observerFailures.Count == 1
                ? observerFailures[0]
                : new AggregateException($"{char.ToUpperInvariant(consentName[0])}{consentName[1..]} consent observers failed.", observerFailures);
    }
}
