namespace FENDANIA.App.UI.Notifications;

/// <summary>The outcome of one native notification delivery attempt.</summary>
public sealed record NotificationDeliveryResult(
    NotificationDeliveryStatus Status,
    NotificationDeliveryReason Reason = NotificationDeliveryReason.None,
    string? TechnicalDetail = null)
{
    /// <summary>Gets whether Windows accepted the notification.</summary>
    public bool WasDelivered => Status == NotificationDeliveryStatus.Delivered;

    /// <summary>Creates a delivery result with no failure reason.</summary>
    public static NotificationDeliveryResult Delivered() =>
        new(NotificationDeliveryStatus.Delivered);

    /// <summary>Creates a failed result for a non-fatal operational condition.</summary>
    public static NotificationDeliveryResult Failed(
        NotificationDeliveryReason reason,
        string? technicalDetail = null) =>
        new(NotificationDeliveryStatus.Failed, reason, technicalDetail);
}
