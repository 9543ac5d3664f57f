namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// The filter a local apps screen applies to its list; stored as a number in the view settings.
/// </summary>
public enum AppsFilterType
{
    View,
    UpdatesOnly,
    UpToDate,
    SubmittedOnline,
    NotRegisteredOnline,
    ShortcutOnly
}
