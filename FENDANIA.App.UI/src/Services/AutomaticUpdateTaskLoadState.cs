/*
 * Load result for the automatic update task: not found, loaded or unavailable.
 */
namespace FENDANIA.App.UI.Services;

public enum AutomaticUpdateTaskLoadState
{
    NotFound,

    Loaded,

    Unavailable
}
