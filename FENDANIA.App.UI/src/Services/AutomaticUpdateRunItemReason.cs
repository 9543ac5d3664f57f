/*
 * Reasons attached to an automatic update run item, with None as the zero default.
 */
namespace FENDANIA.App.UI.Services;

public enum AutomaticUpdateRunItemReason
{
    None,

    CannotUpdateSilently,

    AdministratorAccessUnavailable,

    AlreadyUpToDate,

    Cancelled,

    VersionUnchanged,

    DownloadFailed,

    PreparationFailed,

    InstallFailed
}
