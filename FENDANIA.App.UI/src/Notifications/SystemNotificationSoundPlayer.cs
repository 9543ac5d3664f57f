/*
 * Plays the system Asterisk sound for every notification, whatever the severity argument.
 */
using System.Media;

namespace FENDANIA.App.UI.Notifications;

public sealed class SystemNotificationSoundPlayer : INotificationSoundPlayer
{
    public void Play(NotificationSeverity severity)
        => SystemSounds.Asterisk.Play();
}
