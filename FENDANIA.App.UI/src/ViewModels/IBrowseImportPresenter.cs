using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Presenter surface used by the ViewModel's import-flow methods.
/// </summary>
public interface IBrowseImportPresenter
{
    /// <summary>
    /// Takes the number of currently selected packages so the presenter can offer a choice about
    /// them before an import proceeds.
    /// </summary>
    ValueTask<BrowseImportSelectionChoice> ChooseSelectionAsync(int selectedCount, CancellationToken ct);

    void ShowNotice(string message);
}
