namespace FENDANIA.App.UI.Messaging;

internal enum MainViewMessageIds
{
    UpdatesAvailable = 0,
    RestartIfNeeded = 1,
    UpdateAvailabilityChanged = 2,
    UpdateToolButtonsCanExecute = 3,
    CheckForAppUpdate = 4,
    ReportBackgroundException = 5,
}

public enum MainWindowMessageIds
{
    OpenLogin = 0,
}

/// <summary>
/// Cross-component broadcast vocabulary used by the main view model, update utility,
/// and login windows. Keep payload contracts documented at the sender and receiver.
/// </summary>
public enum SWPackageEvents
{
    /// <summary>
    /// Payloads for these events are defined at the sender and receiver, not here.
    /// </summary>
    SelectedInstall = 0,
    Checked = 1,
    RestartRequired = 2,
    InstallCompleted = 3,
}
