namespace FENDANIA.App.UI.Services;

/// <summary>
/// Interprets the check and automatic-update scopes of a scheduled launch.
/// </summary>
public static class ScheduledUpdateSelectionContract
{
    /// <summary>
    /// Check scopes are the plain stack flags; automatic scopes are separate flags mapped onto them
    /// by GetAutomaticUpdateScopes.
    /// </summary>
    private const ScheduledUpdateSelection CheckMask = ScheduledUpdateSelection.Installed | ScheduledUpdateSelection.Portable;

    /// <summary>
    /// Checks whether a launcher supplied a representable selection.
    /// </summary>
    /// <param name="selection">Are the check and automatic-update scopes from the command line.</param>
    /// <returns>True if automatic updates are a subset of checked stacks.</returns>
    public static bool IsValid(ScheduledUpdateSelection selection) =>
        selection != ScheduledUpdateSelection.None &&
        (selection & ~(CheckMask | ScheduledUpdateSelection.AutomaticInstalled | ScheduledUpdateSelection.AutomaticPortable)) == ScheduledUpdateSelection.None &&
        (GetAutomaticUpdateScopes(selection) & GetCheckScopes(selection)) == GetAutomaticUpdateScopes(selection);

    /// <summary>
    /// Extracts check scopes from a launch selection.
    /// </summary>
    /// <param name="selection">Are the mode flags from the command line.</param>
    /// <returns>Are the stacks to evaluate.</returns>
    public static ScheduledUpdateSelection GetCheckScopes(ScheduledUpdateSelection selection) => selection & CheckMask;

    /// <summary>
    /// Extracts automatic-update scopes from a launch selection.
    /// </summary>
    /// <param name="selection">Are the mode flags from the command line.</param>
    /// <returns>Are the stacks the scheduled run may install.</returns>
    public static ScheduledUpdateSelection GetAutomaticUpdateScopes(ScheduledUpdateSelection selection)
    {
        // Translates automatic flags into check-scope flags so they can be compared with or masked
        // against GetCheckScopes.
        var scopes = ScheduledUpdateSelection.None;
        if (selection.HasFlag(ScheduledUpdateSelection.AutomaticInstalled))
            scopes |= ScheduledUpdateSelection.Installed;
        if (selection.HasFlag(ScheduledUpdateSelection.AutomaticPortable))
            scopes |= ScheduledUpdateSelection.Portable;
        return scopes;
    }

    /// <summary>
    /// Decides whether this execution must start through the administrator host.
    /// </summary>
    /// <param name="selection">Are the approved automatic-update scopes.</param>
    /// <returns>True only when Installed work can start.</returns>
    public static bool RequiresAdministratorHost(ScheduledUpdateSelection selection) =>
        selection.HasFlag(ScheduledUpdateSelection.AutomaticInstalled);
}
