/*
 * Internal outcome that has the same names as ResumableFetchMetadataRefreshStatus, without
 * NotSupported.
 */
namespace FENDANIA.App.UI.Services;

internal enum DownloadMetadataRefreshOutcome
{
    Refreshed,

    Unavailable
}
