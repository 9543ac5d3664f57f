/*
 * Publishes notifications through a provider while tracking at most one live delivery per event
 * key, so a new activation replaces the earlier one with the same key. The live delivery leaves
 * tracking when its expiry timer closes it, when the user dismisses it, or when a caller closes
 * it. Publishing, closing, dismissal and expiry all take one single-permit semaphore before
 * touching the two dictionaries, which map key to handle and event id to key. A lifetime counter
 * lets Dispose wait for in-flight work. Dispose marks disposal at once and new calls are refused,
 * and either Dispose or the last ExitOperation releases resources, whichever sees the count at
 * zero.
 */
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Notifications;

/// <summary>Serializes one notification per activation while preserving provider lifetime.</summary>
public sealed class NotificationBroker : INotificationBroker, IDisposable
{
    private readonly INotificationPreferenceSource _preferences;
    private readonly IQuickInstallerNotificationProvider _provider;
    private readonly INotificationSoundPlayer _soundPlayer;
    private readonly Microsoft.Extensions.Logging.ILogger<NotificationBroker> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly INotificationActionRouter? _actionRouter;
    /// <summary>
    /// One permit serializes provider calls and every read or write of the two dictionaries below.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// A later delivery with the same key overwrites the entry, so only the newest activation per
    /// key is tracked.
    /// </summary>
    private readonly Dictionary<string, DeliveryHandle> _deliveriesByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Reverse index that lets CloseAsync tell whether an identity still names the current
    /// activation for its key.
    /// </summary>
    private readonly Dictionary<Guid, string> _keysByEventId = [];
    private readonly object _lifetimeLock = new();
    /// <summary>
    /// Operations entered through TryEnterOperation and not yet exited; read and written only under
    /// _lifetimeLock.
    /// </summary>
    private int _activeOperations;
    private bool _disposeRequested;

    /// <summary>Initializes a new notification broker.</summary>
    public NotificationBroker(
        INotificationPreferenceSource preferences,
        IQuickInstallerNotificationProvider provider,
        INotificationSoundPlayer soundPlayer,
        Microsoft.Extensions.Logging.ILogger<NotificationBroker> logger,
        TimeProvider? timeProvider = null,
        INotificationActionRouter? actionRouter = null)
    {
        _preferences = preferences;
        _provider = provider;
        _soundPlayer = soundPlayer;
        _logger = logger;
        // A supplied TimeProvider drives the expiry delays in ExpireAsync; otherwise the system
        // clock does.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _actionRouter = actionRouter;
    }

    /// <inheritdoc />
    public async ValueTask<NotificationDeliveryResult> PublishAsync(
        NotificationEvent notification,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notification);
        // The counter taken here is returned by ExitOperation in the outer finally, which may then
        // run deferred disposal.
        ObjectDisposedException.ThrowIf(!TryEnterOperation(), this);

        try
        {
            // The wait sits outside the inner try so a cancelled wait never releases a permit it
            // did not take.
            await _gate.WaitAsync(cancellationToken);
            try
            {
                if (_deliveriesByKey.TryGetValue(notification.EventKey, out var previous))
                {
                    // The older notification with the same key is closed first; a failed close is
                    // only logged and its handle is dropped anyway, so the new activation takes
                    // its slot.
                    var closeResult = await _provider.CloseAsync(previous.Identity, cancellationToken);
                    if (!closeResult.WasDelivered)
                    {
                        _logger.LogDebug(
                            "Replacing QuickInstaller notification {NotificationEventKey} continued after removal failed. RemovalStatus={NotificationRemovalStatus}; RemovalReason={NotificationRemovalReason}.",
                            notification.EventKey,
                            closeResult.Status,
                            closeResult.Reason);
                    }

                    RemoveHandle(previous);
                }

                // The preference is read before delivery, so the sound follows the setting at
                // publish time.
                var soundsEnabled = _preferences.SoundsEnabled;
                if (notification.ActionId.HasValue)
                    _actionRouter?.ResetClaim(notification.ActionId.GetValueOrDefault(), notification.EventId);

                DeliveryHandle? deliveredHandle = null;
                // The dismissal callback captures deliveredHandle, which stays null until
                // RegisterDelivery assigns it below; a dismissal reported before then passes null
                // and is ignored.
                var result = await _provider.DeliverAsync(
                    notification,
                    _ => HandleDismissedAsync(deliveredHandle),
                    cancellationToken);
                if (result.WasDelivered)
                {
                    if (soundsEnabled)
                    {
                        _soundPlayer.Play(notification.Severity);
                    }

                    // Only a successful delivery plays a sound and is tracked; a failed one leaves
                    // no state behind.
                    deliveredHandle = RegisterDelivery(notification);
                }

                _logger.LogDebug(
                    "QuickInstaller notification {NotificationEventKey} delivery completed. Status={NotificationStatus}; Reason={NotificationReason}.",
                    notification.EventKey,
                    result.Status,
                    result.Reason);
                return result;
            }
            finally
            {
                _gate.Release();
            }
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <inheritdoc />
    public async ValueTask<NotificationDeliveryResult> CloseAsync(
        NotificationIdentity notification,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(!TryEnterOperation(), this);

        try
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                // An unknown id, or one already removed or superseded by a newer activation,
                // reports success without calling the provider. Example: publish id1 with key "k",
                // then id2 with "k"; the replacement removed id1's entry, so closing id1 returns
                // Delivered.
                if (!_keysByEventId.TryGetValue(notification.EventId, out var eventKey)
                    || !_deliveriesByKey.TryGetValue(eventKey, out var handle)
                    || handle.Identity.EventId != notification.EventId)
                {
                    return NotificationDeliveryResult.Delivered();
                }

                var result = await _provider.CloseAsync(handle.Identity, cancellationToken);
                // On a failed close the handle stays tracked, so a later close or replacement can
                // try again.
                if (result.WasDelivered)
                {
                    RemoveHandle(handle);
                }

                return result;
            }
            finally
            {
                _gate.Release();
            }
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>
    /// Runs from the provider's dismissal callback, which no caller awaits, so it takes its own
    /// operation slot and logs failures instead of throwing.
    /// </summary>
    private async Task HandleDismissedAsync(DeliveryHandle? dismissed)
    {
        if (dismissed is null || !TryEnterOperation())
        {
            return;
        }

        try
        {
            await _gate.WaitAsync();
            try
            {
                // The reference check keeps a late dismissal of a replaced notification from
                // removing its successor that shares the key.
                if (_deliveriesByKey.TryGetValue(dismissed.Identity.EventKey, out var handle)
                    && ReferenceEquals(handle, dismissed))
                {
                    RemoveHandle(handle);
                    _logger.LogDebug(
                        "QuickInstaller notification {NotificationEventKey} was dismissed by the user.",
                        handle.Identity.EventKey);
                }
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (ObjectDisposedException) when (IsDisposeRequested)
        {
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Recording the dismissal of notification {NotificationEventId} failed.",
                dismissed.Identity.EventId);
        }
        finally
        {
            ExitOperation();
        }
    }

    private DeliveryHandle RegisterDelivery(NotificationEvent notification)
    {
        var expirationCancellation = new CancellationTokenSource();
        var handle = new DeliveryHandle(notification.Identity, expirationCancellation);
        _deliveriesByKey[notification.EventKey] = handle;
        _keysByEventId[notification.EventId] = notification.EventKey;
        // The expiry task is not awaited, so ExpireAsync must handle its own exceptions.
        _ = ExpireAsync(notification.Identity, notification.Expiration, expirationCancellation.Token);
        return handle;
    }

    private async Task ExpireAsync(
        NotificationIdentity notification,
        TimeSpan expiration,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(expiration, _timeProvider, cancellationToken);
            // Uses the identity captured at registration, so a superseded activation gets the
            // no-op branch of CloseAsync. After disposal, CloseAsync throws
            // ObjectDisposedException, which the filter below ignores.
            await CloseAsync(notification, CancellationToken.None);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (IsDisposeRequested)
        {
        }
        catch (Exception exception)
        {
            // Nothing awaits this task, so any other failure is only logged.
            _logger.LogWarning(exception, "Expiring notification {NotificationEventId} failed.", notification.EventId);
        }
    }

    private void RemoveHandle(DeliveryHandle handle)
    {
        _deliveriesByKey.Remove(handle.Identity.EventKey);
        _keysByEventId.Remove(handle.Identity.EventId);
        // Cancelling ends a pending expiry delay with OperationCanceledException, which
        // ExpireAsync ignores through its token filter.
        handle.ExpirationCancellation.Cancel();
        handle.ExpirationCancellation.Dispose();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_lifetimeLock)
        {
            if (_disposeRequested)
            {
                return;
            }

            _disposeRequested = true;
            // With operations in flight, cleanup is left to the last ExitOperation; the lock
            // ensures only one caller performs it.
            if (_activeOperations == 0)
            {
                DisposeOwnedResources();
            }
        }

        GC.SuppressFinalize(this);
    }

    private bool TryEnterOperation()
    {
        lock (_lifetimeLock)
        {
            if (_disposeRequested)
            {
                return false;
            }

            _activeOperations++;
            return true;
        }
    }

    private void ExitOperation()
    {
        lock (_lifetimeLock)
        {
            _activeOperations--;
            // The last operation to finish after Dispose releases the owned resources.
            if (_disposeRequested && _activeOperations == 0)
            {
                DisposeOwnedResources();
            }
        }
    }

    private bool IsDisposeRequested
    {
        get
        {
            lock (_lifetimeLock)
            {
                return _disposeRequested;
            }
        }
    }

    /// <summary>
    /// Both callers hold _lifetimeLock and have seen the operation count at zero.
    /// </summary>
    private void DisposeOwnedResources()
    {
        foreach (var handle in _deliveriesByKey.Values)
        {
            handle.ExpirationCancellation.Cancel();
            handle.ExpirationCancellation.Dispose();
        }

        _deliveriesByKey.Clear();
        _keysByEventId.Clear();
        _gate.Dispose();
    }

    /// <summary>
    /// Pairs an activation identity with the source that cancels its expiry timer.
    /// </summary>
    private sealed record DeliveryHandle(NotificationIdentity Identity, CancellationTokenSource ExpirationCancellation);
}
