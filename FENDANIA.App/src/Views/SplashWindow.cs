using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FENDANIA.App.Views;

/// <summary>The borderless window that shows the splash image while the program starts.</summary>
public sealed class SplashWindow : Window
{
    private SplashWindow(string imagePath, bool topmost)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = topmost;
        Content = new Image
        {
            Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, imagePath), UriKind.Absolute)),
            Stretch = Stretch.None
        };
    }

    /// <summary>Shows the image (a path relative to the program's folder) and returns the window.</summary>
    public static SplashWindow Show(string imagePath, bool topmost)
    {
        var splash = new SplashWindow(imagePath, topmost);
        splash.Show();
        return splash;
    }

    public void CloseSplashScreen() => Close();
}
