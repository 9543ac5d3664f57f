/*
 * Forwards show and close calls to one NotificationManager owned by this instance. Both calls use
 * the event id, so CloseAsync can remove the pop-up that ShowAsync displayed. ShowAsync passes
 * null for the manager's third argument. Disposing this adapter disposes the manager.
 */
using Notifications.Wpf.Core;

namespace FENDANIA.App.UI.Notifications;

internal sealed class WpfQuickInstallerNotificationAdapter : IQuickInstallerNotificationAdapter, IAsyncDisposable
{
    private readonly NotificationManager _manager = new();

    public Task<NotificationShowResult> ShowAsync(
        Guid eventId,
        NotificationContent content,
        TimeSpan expiration,
        Func<Guid, Task>? onClick,
        Action<Guid>? onClose,
        CancellationToken cancellationToken)
        => _manager.ShowActionAsync(eventId, content, null, expiration, onClick, onClose, cancellationToken);

    public Task CloseAsync(Guid eventId) => _manager.CloseAsync(eventId);

    public ValueTask DisposeAsync()
    {
        var value = _manager.DisposeAsync();
        GC.SuppressFinalize(this);
        return value;
    }
}
