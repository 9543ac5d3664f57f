/*
 * Choice about selected items during import: cancel, keep them, or discard them.
 */
namespace FENDANIA.App.UI.ViewModels;

public enum BrowseImportSelectionChoice
{
    Cancel,
    KeepSelected,
    DiscardSelected
}
