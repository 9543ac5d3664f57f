/*
 * Checks a list of app requests for updates, with a flag that selects portable apps, and returns
 * one check result.
 */
using FENDANIA.App.Models;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.UI.Services;

public interface IAppUpdatesService
{
    Task<SWUpdateCheckResult> GetUpdatesAsync(List<AppSoftwareRequest> appRequests, bool isPortableApps, CancellationToken ct);
}
