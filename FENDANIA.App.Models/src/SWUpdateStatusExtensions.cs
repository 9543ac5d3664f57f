/*
 * Gives the badge text from Loc.Get for a package status. An up-to-date row shows Superseded
 * instead of OK when it is flagged, and NotChecked gives empty text. Any other status returns
 * null, so callers supply their own text.
 */
using ZalnoRia.Core.WPF.Localization;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.Models;

public static class SWUpdateStatusExtensions
{
    public static string GetSWStatusText(this SWStatusModel swStatus, SWPackageStatus status) => status switch
    {
        SWPackageStatus.NotChecked => string.Empty,
        SWPackageStatus.Submitted => Loc.Get("Common.Submitted"),
        SWPackageStatus.SubmittedByMe => Loc.Get("Status.SubmittedByMe"),
        SWPackageStatus.HasServerError => Loc.Get("Status.ServerError"),
        SWPackageStatus.NoDefinitionAvailable => Loc.Get("Status.NotAvailable"),
        SWPackageStatus.UpToDate => swStatus.IsSuperseded
            ? Loc.Get("Status.Superseded")
            : Loc.Get("Common.OK"),
        SWPackageStatus.Ignored => Loc.Get("Status.Ignored"),
        SWPackageStatus.CheckingForUpdate => Loc.Get("Status.Checking"),
        _ => null
    };
}
