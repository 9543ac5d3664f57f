namespace FENDANIA.Models.Shared.V1;

/// <summary>
/// Chooses the allow-listed installer session log written into a sanitized
/// support-feedback bundle. The enum values must remain stable because the
/// client uses them as host-owned file-name keys.
/// </summary>
public enum FeedbackLogFileKind : short
{
    /// <summary>
    /// No member is zero, so default(FeedbackLogFileKind) names no log.
    /// </summary>
    QuickInstaller = 1,
    ClientUpdateCoordinator = 2,
    PrivilegedOperationHostAudit = 3,
}
