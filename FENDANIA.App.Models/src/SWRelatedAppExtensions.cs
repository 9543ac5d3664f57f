/*
 * Matches an installed app to a related-app entry by name or display name, and also requires the
 * publisher when the entry has one.
 */
using ZalnoRia.Core;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.Models;

public static class SWRelatedAppExtensions
{
    public static bool IsRelatedApp(this IUpdateSWInstaller swInstaller, SWRelatedApp swRelatedApp) =>
        (swInstaller.AppName.EqualsX(swRelatedApp.AppName) || swInstaller.AppDisplayName.EqualsX(swRelatedApp.AppName))
        &&
        (string.IsNullOrEmpty(swRelatedApp.Publisher) || swInstaller.Publisher.EqualsX(swRelatedApp.Publisher));
}
