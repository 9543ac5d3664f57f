/*
 * Refresh status, with NotSupported as the zero default ahead of Refreshed and Unavailable.
 */
namespace FENDANIA.App.UI.Services;

public enum ResumableFetchMetadataRefreshStatus
{
    NotSupported,

    Refreshed,

    Unavailable
}
