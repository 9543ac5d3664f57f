using ZalnoRia.Core.WPF.Localization;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>Cancellable prompt for retaining or replacing the existing selection.</summary>
public sealed class BrowseImportChoiceDialogViewModel
{
    public BrowseImportChoiceDialogViewModel(int selectedCount) =>
        Message = Loc.Get("BrowseApps.ImportKeepSelectionMessageFormat", selectedCount);

    public string Message { get; }
}
