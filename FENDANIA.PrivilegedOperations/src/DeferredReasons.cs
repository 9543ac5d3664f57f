/*
 * Fixed messages that explain why a privileged operation was deferred instead of run. Because
 * these are const, their text is copied into referencing assemblies at compile time, so a changed
 * message reaches those assemblies only after they are rebuilt.
 */
namespace FENDANIA.PrivilegedOperations;

public static class DeferredReasons
{
    public const string InteractiveSessionRequired = "Operation requires an interactive session.";
    public const string InstallerManaged = "Installer-managed elevation is deferred to an interactive session.";

    public const string NoUnattendedAuthorization = "Unattended privilege authorization is not available.";

    public const string AdministratorBatchLimitReached =
        "The unattended administrator batch limit was reached; deferred to the next run.";

    public const string RegisteredMsixMachineMaintenance =
        "Registered all-users MSIX maintenance is deferred pending protected authority.";
}
