/*
 * Downloads the package for an app row and reports success as a bool.
 */
using FENDANIA.App.UI.ViewModels;

namespace FENDANIA.App.UI.Services;

public interface IAppPackageFetchService
{
    Task<bool> DownloadAsync(
        IAppRowViewModel installer,
        CancellationToken ct);
}
