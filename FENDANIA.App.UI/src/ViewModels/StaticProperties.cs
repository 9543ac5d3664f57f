namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Values shared by all app lists.
/// </summary>
public static class StaticProperties
{
    /// <summary>
    /// Row height of the app lists: 30 in the simple list view, 40 in the normal view.
    /// </summary>
    public static int AppsRowHeight { get; set; } = 40;
}
