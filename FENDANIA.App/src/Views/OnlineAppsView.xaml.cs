/*
 * Code-behind for the online apps browser. On construction it gives the categories declared in
 * XAML to the BrowseAppsViewModel and lets it set up its category view. Its handlers open context
 * menus, request the next batch of results and close the import popup.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Controls;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Controls;
using FENDANIA.App.UI.ViewModels;
using MenuItem = System.Windows.Controls.MenuItem;

namespace FENDANIA.App.Views;

public partial class OnlineAppsView
{
    public OnlineAppsView()
    {
        try
        {
            InitializeComponent();

            // The DataContext must already be set by the XAML; with any other type, the categories
            // are never given to a view model.
            if (DataContext is not BrowseAppsViewModel model)
                return;

            model.Categories = CategoriesList.Items.SourceCollection.OfType<SWCategoryModel>().ToList();

            model.InitViewCategories();
        }
        catch (Exception ex)
        {
            App.Logger?.LogCritical(ex, ex.Message);
            // Construction errors are logged as critical and then rethrown, so the view is not
            // created half built.
            throw;
        }
    }

    private void GridHamburgerButton_Click(object sender, RoutedEventArgs e)
    {
        if (AppsGrid.FindResource("GridHeaderHamburgerMenu") is not ContextMenu contextMenu) return;
        // A sender that is not a Button leaves the menu with no placement target.
        contextMenu.PlacementTarget = sender as Button;
        contextMenu.IsOpen = true;
    }

    private void ContextMenuButton_Click(object sender, RoutedEventArgs args)
    {
        if (sender is FrameworkElement element)
        {
            element.PopupContextMenu();
        }
    }

    private void MoreResultsButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is IBrowseAppsViewModel model)
            model.RequestNextBatch();
    }

    /// <summary>
    /// Closes the import popup when it loses focus, if the DataContext implements
    /// IBrowseAppsViewModel.
    /// </summary>
    private void PopupBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is not IBrowseAppsViewModel model) return;
        model.IsImportPopupOpen = false;
    }
}
