/*
 * Names the nine kinds of work a foreground operation can declare.
 */
namespace FENDANIA.App.UI.Operations;

public enum ForegroundOperationIntent {
    Scan,
    CheckForUpdates,
    Download,
    Update,
    Install,
    Uninstall,
    Delete,
    Import,
    Maintenance
}
