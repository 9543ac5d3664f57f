/*
 * Shows the keep-or-replace selection dialog in the DialogRoot host, closes it if the caller
 * cancels, and shows import warnings.
 */
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>Presents the Material design dialogs hosted by the browse window.</summary>
public sealed class MaterialDesignBrowseImportPresenter : IBrowseImportPresenter
{
    public async ValueTask<BrowseImportSelectionChoice> ChooseSelectionAsync(
        int selectedCount,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // On cancellation, the open dialog is closed on the UI thread; the registration is
        // disposed when the method returns.
        using var registration = ct.Register(() => WpfHelper.Invoke(() =>
        {
            if (DialogHost.IsDialogOpen("DialogRoot"))
            {
                DialogHost.Close("DialogRoot");
            }
        }, DispatcherPriority.Normal));

        object? result = await DialogHost.Show(
            new BrowseImportChoiceDialogViewModel(selectedCount),
            "DialogRoot");
        // A dialog closed by cancellation resumes here, so the token is checked again to throw
        // rather than return a choice.
        ct.ThrowIfCancellationRequested();
        // Any result that is not a choice maps to Cancel.
        return result is BrowseImportSelectionChoice choice
            ? choice
            : BrowseImportSelectionChoice.Cancel;
    }

    public void ShowNotice(string message) => ZalnoRia.Core.WPF.MessageBoxExtensions.ShowWarningBox(
        message,
        Loc.Get("BrowseApps.ImportTitle"));
}
