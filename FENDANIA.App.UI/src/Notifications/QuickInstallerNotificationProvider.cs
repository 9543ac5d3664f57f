/*
 * Shows notification events as WPF pop-ups through an adapter and turns every outcome into a
 * NotificationDeliveryResult instead of throwing. DeliverAsync maps the event to pop-up content
 * and routes clicks to the action router. It routes dismissals to the caller's callback, then
 * shows the pop-up keyed by the event's EventId. CloseAsync later removes it by that same id.
 * Failures are logged and returned as Failed results. Disposing the provider disposes the adapter
 * it holds.
 */
using Microsoft.Extensions.Logging;
using Notifications.Wpf.Core;

namespace FENDANIA.App.UI.Notifications;

public sealed class QuickInstallerNotificationProvider : IQuickInstallerNotificationProvider, INotificationProvider, IAsyncDisposable
{
    private readonly IQuickInstallerNotificationAdapter _adapter;
    private readonly INotificationActionRouter _actionRouter;
    private readonly ILogger<QuickInstallerNotificationProvider> _logger;

    /// <summary>
    /// Uses the WPF-backed adapter. The internal constructor below lets any adapter be supplied
    /// instead.
    /// </summary>
    public QuickInstallerNotificationProvider(
        INotificationActionRouter actionRouter,
        ILogger<QuickInstallerNotificationProvider> logger)
        : this(new WpfQuickInstallerNotificationAdapter(), actionRouter, logger)
    {
    }

    internal QuickInstallerNotificationProvider(
        IQuickInstallerNotificationAdapter adapter,
        INotificationActionRouter actionRouter,
        ILogger<QuickInstallerNotificationProvider> logger)
    {
        _adapter = adapter;
        _actionRouter = actionRouter;
        _logger = logger;
    }

    public async ValueTask<NotificationDeliveryResult> DeliverAsync(
        NotificationEvent notification,
        Action<NotificationIdentity>? onDismissed,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // With an action id, a click routes the encoded action and event id. Without one, it
            // routes null. The Guid the adapter passes in is ignored either way.
            Func<Guid, Task> onClick = notification.ActionId is { } actionId
                ? _ => _actionRouter.RouteAsync(
                    NotificationActivationCodec.Encode(actionId, notification.EventId)).AsTask()
                : _ => _actionRouter.RouteAsync(null).AsTask();
            var content = new NotificationContent
            {
                Title = notification.Title,
                Message = notification.Message,
                Type = notification.Severity switch
                {
                    NotificationSeverity.Warning => NotificationType.Warning,
                    NotificationSeverity.Error => NotificationType.Error,
                    _ => NotificationType.Information
                }
            };
            // With no callback, no close handler is registered. Otherwise the handler reports the
            // notification's Identity rather than the adapter's Guid.
            var onClose = onDismissed is null
                ? null
                : (Action<Guid>)(_ => onDismissed(notification.Identity));
            var showResult = await _adapter.ShowAsync(
                notification.EventId,
                content,
                TimeSpan.MaxValue,
                onClick,
                onClose,
                cancellationToken);

            // Any result other than Success counts as a failure, with the result's name as the
            // detail text.
            if (showResult != NotificationShowResult.Success)
            {
                _logger.LogWarning(
                    "QuickInstaller notification {NotificationEventKey} was not displayed. ShowResult={NotificationShowResult}.",
                    notification.EventKey,
                    showResult);
                return NotificationDeliveryResult.Failed(
                    NotificationDeliveryReason.DeliveryFailed,
                    showResult.ToString());
            }

            return NotificationDeliveryResult.Delivered();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "QuickInstaller notification {NotificationEventKey} could not be delivered.",
                notification.EventKey);
            return NotificationDeliveryResult.Failed(
                NotificationDeliveryReason.DeliveryFailed,
                exception.GetType().Name);
        }
    }

    public async ValueTask<NotificationDeliveryResult> CloseAsync(
        NotificationIdentity notification,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Removal is keyed only by EventId, and the cancellation token is not passed to the
            // adapter.
            await _adapter.CloseAsync(notification.EventId);
            return NotificationDeliveryResult.Delivered();
        }
        catch (Exception exception)
        {
            // A removal failure is logged only at Debug, while a delivery failure is logged at
            // Warning.
            _logger.LogDebug(
                exception,
                "QuickInstaller notification {NotificationEventKey} could not be removed.",
                notification.EventKey);
            return NotificationDeliveryResult.Failed(
                NotificationDeliveryReason.RemovalFailed,
                exception.GetType().Name);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Async disposal is preferred. An adapter that implements neither interface is left as it
        // is.
        if (_adapter is IAsyncDisposable asyncDisposableAdapter)
        {
            await asyncDisposableAdapter.DisposeAsync();
        }
        else if (_adapter is IDisposable disposableAdapter)
        {
            disposableAdapter.Dispose();
        }

        GC.SuppressFinalize(this);
    }
}
