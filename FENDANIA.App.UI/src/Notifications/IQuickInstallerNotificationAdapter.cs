using System;
using System.Threading;
using System.Threading.Tasks;
using global::Notifications.Wpf.Core;

namespace FENDANIA.App.UI.Notifications;

/// <summary>Thin seam around the Windows notification library for focused broker tests.</summary>
internal interface IQuickInstallerNotificationAdapter
{
    /// <summary>
    /// eventId ties the click and close callbacks to one shown notification.
    /// </summary>
    Task<NotificationShowResult> ShowAsync(
        Guid eventId,
        NotificationContent content,
        TimeSpan expiration,
        Func<Guid, Task> onClick,
        Action<Guid> onClose,
        CancellationToken cancellationToken);

    Task CloseAsync(Guid eventId);
}
