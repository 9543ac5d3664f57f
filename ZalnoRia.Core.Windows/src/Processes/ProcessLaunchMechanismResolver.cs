namespace ZalnoRia.Core.Windows.Processes;

/// <summary>
/// Maps a requested <see cref="ProcessIdentity"/> + the caller's
/// elevation to the concrete <see cref="ProcessLaunchMechanism"/>. Pure policy, isolated for
/// testability.
/// </summary>
public static class ProcessLaunchMechanismResolver
{
    /// <summary>
    /// Elevated requests in an elevated caller and InteractiveUser requests in a non-elevated
    /// caller both fall through to Plain; Inherit is always Plain.
    /// </summary>
    public static ProcessLaunchMechanism Resolve(ProcessIdentity identity, bool isElevated) => identity switch
    {
        // Drop elevation only when we actually are elevated; otherwise a plain launch already is the interactive user.
        ProcessIdentity.InteractiveUser when isElevated => ProcessLaunchMechanism.ShellUserToken,
        // Elevate only when we are not already elevated; otherwise a plain launch already is elevated.
        ProcessIdentity.Elevated when !isElevated => ProcessLaunchMechanism.RunAsVerb,
        _ => ProcessLaunchMechanism.Plain
    };
}
