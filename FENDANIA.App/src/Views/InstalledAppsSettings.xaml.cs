using System.Windows.Controls;

namespace FENDANIA.App.Views;

/// <summary>
/// Interaction logic for InstalledAppsSettings.xaml
/// </summary>
public partial class InstalledAppsSettings : UserControl
{
    /// <summary>
    /// Loads only the XAML markup; no other logic runs here.
    /// </summary>
    public InstalledAppsSettings()
    {
        InitializeComponent();
    }
}
