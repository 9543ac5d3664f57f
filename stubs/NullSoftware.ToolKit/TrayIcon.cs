// Stand-in for NullSoftware.ToolKit, which is not served: the tray icon the main window keeps as the
// "NotifyIcon" resource (Title, Visibility, Dispose), on the served H.NotifyIcon.Wpf taskbar icon.
using System.Windows;
using H.NotifyIcon;

namespace NullSoftware.ToolKit;

public class TrayIcon : TaskbarIcon
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TrayIcon), new PropertyMetadata(null, (d, e) => d.SetCurrentValue(ToolTipTextProperty, (string?)e.NewValue ?? string.Empty)));

    /// <summary>The text the icon shows when the pointer rests on it, until a ToolTipText binding updates it.</summary>
    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Kept as a window resource, the icon shows in the tray as soon as it is made.</summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        ForceCreate(false);
    }
}
