namespace FENDANIA.App.UI.Services;

/// <summary>
/// Remembers whether a task-started window should stay open after scheduled work.
/// </summary>
/// <param name="startedByTask">
/// Indicates whether this disposable process was launched from the dedicated Task Scheduler entries.
/// </param>
/// <param name="keepAdministratorAccessUntilQuickInstallerCloses">
/// Indicates whether the window must stay open from the start.
/// </param>
public sealed class ScheduledClientLifetime(bool startedByTask, bool keepAdministratorAccessUntilQuickInstallerCloses = false)
{
    /// <summary>
    /// Once set, the window never returns to closing automatically; every method here only sets
    /// this to true.
    /// </summary>
    private bool _keepOpen = keepAdministratorAccessUntilQuickInstallerCloses;

    /// <summary>
    /// Keeps the window open when the confirmed selection only checks for updates.
    /// </summary>
    /// <param name="selection">Are the confirmed stack-scoped choices.</param>
    public void KeepOpenForCheckOnlyResults(ScheduledUpdateSelection selection)
    {
        // A run that installs nothing has only results to show, so the window stays for the user
        // to read them.
        if (ScheduledUpdateSelectionContract.GetAutomaticUpdateScopes(selection) == ScheduledUpdateSelection.None)
            _keepOpen = true;
    }

    /// <summary>
    /// Marks that the user asked for this window.
    /// </summary>
    public void UserOpenedClient() => _keepOpen = true;

    /// <summary>
    /// Marks that the scheduled work needs the normal visible client window.
    /// </summary>
    public void KeepOpenForAttention() => _keepOpen = true;

    /// <summary>
    /// Decides whether the temporary scheduled window may exit.
    /// </summary>
    /// <param name="anotherOperationIsActive">
    /// Indicates whether any long-running client action is still using the window.
    /// </param>
    /// <returns>True when the disposable process should be closed now.</returns>
    public bool ShouldExitAfterCompletion(bool anotherOperationIsActive)
        => startedByTask && !_keepOpen && !anotherOperationIsActive;
}
