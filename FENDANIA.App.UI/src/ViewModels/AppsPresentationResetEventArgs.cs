namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Bundles the arguments needed to refresh the generated filter model.
/// </summary>
public sealed class AppsPresentationResetEventArgs : EventArgs
{
    /// <summary>
    /// Carries only the viewport disposition; handlers read it to decide whether the grid keeps its
    /// page or returns to the top.
    /// </summary>
    public AppsPresentationResetEventArgs(
        AppsViewportDisposition viewportDisposition)
    {
        ViewportDisposition = viewportDisposition;
    }

    /// <summary>
    /// Gets whether the active grid page should remain stable or return to the top.
    /// </summary>
    public AppsViewportDisposition ViewportDisposition { get; }
}
