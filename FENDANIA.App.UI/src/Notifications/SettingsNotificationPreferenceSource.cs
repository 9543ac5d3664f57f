/*
 * Reports whether notification sounds are enabled by reading the settings model's
 * NotificationsPlaySound flag on each access.
 */
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Notifications;

public sealed class SettingsNotificationPreferenceSource : INotificationPreferenceSource
{
    private readonly SettingsModel _settings;

    public SettingsNotificationPreferenceSource(SettingsModel settings)
        => _settings = settings;

    public bool SoundsEnabled => _settings.NotificationsPlaySound;
}
