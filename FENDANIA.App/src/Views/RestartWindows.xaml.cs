using System.Windows.Controls;

namespace FENDANIA.App.Views;

/// <summary>
/// Interaction logic for RestartWindows.xaml
/// </summary>
public partial class RestartWindows : UserControl
{
    /// <summary>
    /// Loads only the XAML markup; no other logic runs here.
    /// </summary>
    public RestartWindows()
    {
        InitializeComponent();
    }
}
