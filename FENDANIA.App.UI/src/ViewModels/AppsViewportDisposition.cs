/*
 * How the apps viewport is handled: preserved, reset to origin, or kept on an anchor.
 */
namespace FENDANIA.App.UI.ViewModels;

public enum AppsViewportDisposition
{
    Preserve,

    ResetToOrigin,

    PreserveAnchor
}
