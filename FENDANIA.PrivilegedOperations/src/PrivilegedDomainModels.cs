/*
 * Portable payload forms, execution outcomes and shared shortcut targets.
 */
namespace FENDANIA.PrivilegedOperations;

public enum PrivilegedPortablePayloadKind
{
    SingleFile,
    ZipArchive
}

public enum PrivilegedExecutionOutcome
{
    Succeeded,
    Rejected,
    Failed,
    ElevationDeclined,
    Cancelled,
    Unavailable,
    Unsupported
}

public enum SharedShortcutTarget
{
    /// <summary>
    /// Desktop starts at 1, so default(SharedShortcutTarget), which is 0, matches no named member.
    /// </summary>
    Desktop = 1,
    StartMenu
}
