/*
 * Builds the installed-apps view, logging and rethrowing any XAML failure, and opens a button's
 * context menu as a popup when the button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Controls;
using FENDANIA.App.UI.Controls;

namespace FENDANIA.App.Views;

public partial class InstalledAppsView
{
    public InstalledAppsView()
    {
        try
        {
            InitializeComponent();
        }
        catch (Exception e)
        {
            App.Logger?.LogCritical(e, e.Message);
            throw;
        }
    }

    private void ContextMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe)
        {
            fe.PopupContextMenu();
        }
    }
}
