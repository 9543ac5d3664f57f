namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Well-known view-model view names used by the client dialog flows.
/// </summary>
public static class ViewNames
{
    /// <summary>
    /// Neutral container view used when a dialog has a view model but no
    /// meaningful content view of its own.
    /// </summary>
    public const string DialogRoot = nameof(DialogRoot);
    public const string AboutView = nameof(AboutView);
    public const string LoginView = nameof(LoginView);
    public const string FeedbackView = nameof(FeedbackView);
    public const string SettingsView = nameof(SettingsView);
    /// <summary>
    /// Each name equals its own constant identifier through nameof, so renaming a constant also
    /// changes its string value.
    /// </summary>
    public const string RestartWindowsView = nameof(RestartWindowsView);
}
