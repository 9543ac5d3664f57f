using System;
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Notifications;

/// <summary>
/// Closed product-notification catalog. Content/actions come from this allow-list only;
/// diagnostics and shared notification copy contain no free-form product strings.
/// </summary>
public enum NotificationActionId
{
    /// <summary>
    /// Values are persisted in notification arguments; changing them breaks routing of existing
    /// notifications.
    /// </summary>
    ShowAvailableUpdates = 0,
    RestartToUpdate = 1,
    // Application-upgrade availability/readiness exposes a dedicated action identity.
    // RestartToUpdate remains for persisted/session-scoped legacy application actions.
    ApplyApplicationUpdate = RestartToUpdate,
    ShowUpdatedApplications = 2,
}

public enum NotificationSeverity
{
    Information = 0,
    Warning = 1,
    Error = 2,
}

public enum NotificationDeliveryStatus
{
    Delivered = 0,
    Failed = 1,
}

public enum NotificationDeliveryReason
{
    None = 0,
    DeliveryFailed = 1,
    RemovalFailed = 2,
}

/// <summary>
/// Publishes signals from a complete payload only. The publisher must already hold an
/// immutable update snapshot and keep local identifiers out of diagnostics/analytics.
/// </summary>
public interface INotificationBroker
{
    /// <summary>
    /// The notification must be complete and immutable before publishing; no partial payloads.
    /// </summary>
    ValueTask<NotificationDeliveryResult> PublishAsync(
        NotificationEvent notification,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the matching notification from Action Center and cancels its expiration
    /// delivery guard without unregistering future sessions.
    /// </summary>
    ValueTask<NotificationDeliveryResult> CloseAsync(
        NotificationIdentity notification,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Interactive handlers are registered only while the visible WPF UI and identified
/// owner are available. Never register for startup/silent Action Center activation.
/// </summary>
public interface INotificationActionRouter
{
    /// <summary>
    /// isRelevant lets a handler ignore activations for events it no longer owns.
    /// </summary>
    void RegisterHandler(
        NotificationActionId actionId,
        Func<Guid, bool> isRelevant,
        Func<Guid, CancellationToken, ValueTask> executeAsync);

    /// <summary>
    /// Clears one failed terminal result so a later domain decision can render it again.
    /// </summary>
    void ResetClaim(NotificationActionId actionId, Guid eventId);

    /// <summary>
    /// Arguments come from notification activation and map only to registered action ids.
    /// </summary>
    ValueTask RouteAsync(string arguments, CancellationToken cancellationToken = default);
}

/// <summary>Visible/active restore seam supplied by the application presentation layer.</summary>
public interface INotificationWindowActivator
{
    ValueTask RestoreAndFocusAsync(CancellationToken cancellationToken = default);
}

/// <summary>Advanced/persisted notification sound preference only.</summary>
public interface INotificationPreferenceSource
{
    bool SoundsEnabled { get; }
}

/// <summary>Audible delivery is a best-effort side effect and must not block domain state.</summary>
public interface INotificationSoundPlayer
{
    /// <summary>
    /// Failures here must not block or fail the caller's domain state update.
    /// </summary>
    void Play(NotificationSeverity severity);
}

/// <summary>Registry-id backed provider behind the notification broker.</summary>
public interface INotificationProvider
{
    /// <summary>
    /// onDismissed reports user dismissal so the broker can drop its expiration guard.
    /// </summary>
    ValueTask<NotificationDeliveryResult> DeliverAsync(
        NotificationEvent notification,
        Action<NotificationIdentity> onDismissed,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Actively removes a previously delivered notification and its expiration subscription.
    /// </summary>
    ValueTask<NotificationDeliveryResult> CloseAsync(
        NotificationIdentity notification,
        CancellationToken cancellationToken = default);
}

/// <summary>The QuickInstaller toast provider the broker delivers through.</summary>
public interface IQuickInstallerNotificationProvider : INotificationProvider
{
}
