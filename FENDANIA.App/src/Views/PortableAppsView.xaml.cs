/*
 * Code-behind for the portable apps view. Construction errors are logged as critical and rethrown,
 * and a context menu button opens its menu through PopupContextMenu.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Controls;
using FENDANIA.App.UI.Controls;

namespace FENDANIA.App.Views;

public partial class PortableAppsView : System.Windows.Controls.UserControl
{
    public PortableAppsView()
    {
        try
        {
            InitializeComponent();
        }
        catch (Exception ex)
        {
            App.Logger?.LogCritical(ex, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Senders that are not FrameworkElements are ignored.
    /// </summary>
    private void ContextMenuButton_Click(object sender, RoutedEventArgs args)
    {
        if (sender is FrameworkElement element)
        {
            element.PopupContextMenu();
        }
    }
}
