/*
 * Browse result states, with NotLoaded as the zero default.
 */
namespace FENDANIA.App.UI.ViewModels;

public enum BrowseResultState
{
    NotLoaded,
    Loading,
    Results,
    Empty,
    Failed
}
