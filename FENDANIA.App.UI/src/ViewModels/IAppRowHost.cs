/*
 * Lets a row report status to its host and refresh checked items and tool buttons.
 */
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.ViewModels;

public interface IAppRowHost : ICommonViewModel, IBusyModel
{
    void PresentAppRowStatus(FENDANIA.App.UI.Presentation.StatusPresentationEvent presentation);

    void RefreshCheckedItems();

    void UpdateToolButtonsCanExecute();

    bool IsRowSelectionLocked => false;
}
