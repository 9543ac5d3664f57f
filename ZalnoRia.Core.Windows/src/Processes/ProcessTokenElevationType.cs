namespace ZalnoRia.Core.Windows.Processes;

/// <summary>
/// Elevation type of a process token, telling whether the process runs with full or limited rights under User Account Control (UAC)
/// </summary>
public enum ProcessTokenElevationType : int
{
    /// <summary>
    /// TokenElevationTypeDefault (1), User Account Control (UAC) is disabled (that is, the system is running in the permissive mode) or the signing process is running in a system without UAC.
    /// </summary>
    Default = 1,
    /// <summary>
    /// TokenElevationTypeFull (2), UAC is enabled and the process is running elevated. 
    /// The process is running under the local administrators group token, which has the full access token with administrator privileges. 
    /// Note that if UAC is disabled and a signing process is run under an account in the administrators group, 
    /// the returned elevation type is TokenElevationTypeDefault (1) rather than TokenElevationTypeFull (2).
    /// </summary>
    Full = 2,
    /// <summary>
    ///TokenElevationTypeLimited (3), UAC is enabled and the process is running as a limited user. 
    ///The process is running under the local administrators group token, which has the limited access token from which the administrator privileges have been removed. 
    ///Note that if UAC is disabled and a signing process is run under an account in the administrators group, 
    ///the returned elevation type is TokenElevationTypeDefault (1) rather than TokenElevationTypeLimited (3).
    /// </summary>
    Limited = 3
}
